/*
 * Drives a payment terminal for two operations, sale authorization and cancellation (storno),
 * turning each into a PaymentGatewayTransaction. Both public entry points first check the
 * request's sequential number and read two flags from the POS custom configurations. Each then
 * resolves a device through ZalsatecDeviceResolver inside a using block, opens it, and sends one
 * request with retry. The typed reply is mapped to a transaction, and the gateway overwrites its
 * provider, type, device id, user and accounting date. A port that fails to open yields a failed
 * transaction instead of an exception; other failures become an unsuccessful response carrying the
 * exception message.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZalsatecZaba
{
    public class ZalsatecZabaPaymentGateway : PaymentGatewayBase
    {
		#region Private Fields

		/// <summary>
		/// Name of the POS custom configuration entry whose positive DecimalValue switches off LRC
		/// verification in the device resolved for each request.
		/// </summary>
		private const string JaldavanDisableLRCVerificationKey       = "Jaldavan.DisableLRCVerification";
        /// <summary>
        /// Name of the POS custom configuration entry whose positive DecimalValue makes a
        /// cancellation send the RRN read from the stored card info instead of the original
        /// transaction number.
        /// </summary>
        private const string ZalsatecOmitSequentialNumber           = "Zalsatec.OmitSequentialNumber";
		private int _sequenceNumber = 0;

		#endregion

		#region Constructors

		/// <summary>
		/// Holds no state of its own beyond the base; the country code it passes on later goes into
		/// every JaldavanZalsatecRequest.
		/// </summary>
		public ZalsatecZabaPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {

        }

		#endregion

		#region Public Methods

		/// <summary>
		/// Identifies this gateway, and the same enum value is stamped as AuthorizationProvider on
		/// every transaction this class builds.
		/// </summary>
		public override Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayType PaymentGatewayType => Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayType.ZalsatecZaba;

		/// <summary>
		/// Validates the sequential number and requires a device configuration, then delegates the
		/// terminal exchange to the private Authorize. If AuthorizeAmount is null, reading .Value
		/// throws InvalidOperationException, which the general catch turns into Success false with
		/// that message.
		/// </summary>
		public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var response               = new AuthorizeResponse { Request = request };
            try
            {
                this.LogInformation("ZalsatecZaba.Authorize");

                var pos                    = request.POS;
                var order                  = request.Order;
	            var saveOrderResult        = new SaveOrderResult();

				decimal? authorizeAmount   = request.AuthorizeAmount;

                var posCustomConfiguration = request.PosCustomConfigurations;
                var currentEcrNumber       = request.EcrSequentialNumber;

				bool omitSequentialNumber  = this.GetOmitSequentialNumber(posCustomConfiguration);

				// Runs before the device check, so a bad sequential number is reported even when
				// no device is configured.
				ValidateRequest(request);

				var configuration = request.DeviceConfiguration;
				// A missing device configuration is thrown as EcrSdkException and lands in the
				// first catch, leaving PaymentGatewayTransaction unset on the response.
				if(configuration == null)
                {
					throw new EcrSdkException("Niti jedan ECR uređaj nije pridružen terminalu");
				}

				var paymentGatewayTransaction  = this.Authorize(amount:             authorizeAmount.Value,
																  pos:                pos,
																  UserID:             request.User.Id,
																  sequentialNumber:   request.EcrSequentialNumber,
																  accountingDate:     request.AccountingDate,
																  customConfigurations:  posCustomConfiguration,
																  configuration:      configuration,
					                                              extraInfo:                   request.ExtraInfo);

				// A failed port open still reaches this point as a transaction with
				// AuthorizationFailed, so the outcome travels in the result code rather than as an
				// exception.
				saveOrderResult.PaymentGatewayResultCode = (int) paymentGatewayTransaction.TransactionResult;

				response.CurrentEcrSequentialNumber      = currentEcrNumber;
                response.PaymentGatewayTransaction       = paymentGatewayTransaction;
                response.SaveOrderResult                 = saveOrderResult;
                response.Success                         = ! saveOrderResult.Failed;
			}
			catch(EcrSdkException ex)
			{
				response.Success           = false;
				response.ErrorMessage      = ex.Message;
				this.LogError(ex.Message, ex);
			}
			catch(Exception ex)
            {
                response.Success           = false;
                response.ErrorMessage      = ex.Message;
				this.LogError(ex.Message, ex);
			}

			return response;
        }

        /// <summary>
        /// Reverses an earlier transaction on the terminal, marking the new transaction as a storno
        /// linked to the original by its TransactionGuid.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse { Request = request };
            try
            {
                this.LogInformation("ZalsatecZaba.CancelTransaction");

                var posCustomConfiguration  = request.PosCustomConfigurations;

                bool omitSequentialNumber  = this.GetOmitSequentialNumber(posCustomConfiguration);

                this.ValidateRequest(request);

                var deviceConfiguration     = request.DeviceConfiguration;
                var transactionToCancel     = request.Transaction;
                var currentEcrNumber        = request.EcrSequentialNumber;
                var disableLRCVerification  = this.GetDisableLRCVerification(posCustomConfiguration);

                this.LogInformation("disableLRCVerification=" + disableLRCVerification);
                this.LogInformation("omitSequentialNumber=" + omitSequentialNumber);

                PaymentGatewayTransaction paymentGatewayTransaction = null;

				// The using block disposes the device when the exchange ends, including after a
				// failed open or an exception thrown from the send or mapping.
				using (Zalsatec.Helpers.ZalsatecDevice zalsatecDevice =  ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum
				                                           (config: deviceConfiguration, 
				                                            posCustomConfigurations: posCustomConfiguration, 	                                                                      disableLRCVerification: disableLRCVerification,
				                                            isDebugMode: IsDebugMode, logger: Logger, eventAggregator: EventAggregator))
				{
					try
	                {
	                    this.LogInformation("ZalsatecZaba.CancelTransaction.OpenPort");
	                    zalsatecDevice.Open();
	                }
	                catch (Exception ex)
	                {
	                    // Open failures are not rethrown; they become a failed transaction whose
	                    // amount is the original amount negated, so the caller still receives a
	                    // transaction record.
	                    this.LogError("ZalsatecZaba.CancelTransaction.OpenPort ERROR: {0}", ex.ToString(), null);
	                    paymentGatewayTransaction = new PaymentGatewayTransaction
	                    {
	                        AuthorizationProvider        = PaymentGatewayType.ZalsatecZaba,
	                        TerminalId                   = deviceConfiguration.TerminalId,
	                        TransactionResult            = PaymentGatewayResultCode.AuthorizationFailed,
	                        TransactionDisclaimer        = ex.Message,
	                        TransactionResultInfo        = ex.ToString(),
	                        TransactionType              = PaymentGatewayTransactionType.Sale,
	                        PaymentGatewayDeviceId       = deviceConfiguration.DeviceId,
	                        Amount                              = transactionToCancel.Amount * -1,
	                        UserId                              = request.UserId,
	                        AccountingDate                      = request.AccountingDate,
	                        DateTime                            = DateTime.Now,
	                        PosId                               = (int?)request.POS.Id,
	                    };
	                }

					// The terminal is contacted only when the port opened, since a failed open has
					// already filled paymentGatewayTransaction.
					if(paymentGatewayTransaction == null)
	                {
	                    DateTime dateTime = DateTime.Now;
						string errorMessage;
						// The amount is sent in minor units truncated by the int cast, for example
						// 12.50 becomes "1250" and 12.345 becomes "1234". With the omit flag set,
						// only the RRN is sent and the transaction number is null; otherwise the
						// reverse holds.
						var zalsatecResponse = zalsatecDevice.SendRequestWithRetry(new JaldavanZalsatecRequest(CountryCode)
	                    {
	                        SequentialNumber   = $"{request.EcrSequentialNumber}",
	                        RRN                = omitSequentialNumber ? this.GetRRNFromZalsatecResponse(transactionToCancel.CardExtraInfo) : null,
	                        TransactionType    = "10",
	                        TransactionAmount1 = ((int)(transactionToCancel.Amount * 100)).ToString(),
	                        TransactionNumber  = omitSequentialNumber ? null : transactionToCancel.TransactionNumberString,
						}, out errorMessage);
						// A null reply means every retry failed, and the out message holding the
						// reason becomes the exception text the outer catch places on the
						// response.
						if(zalsatecResponse == null)
						{
							throw new Exception(errorMessage);
						}

						var accountingDate = request.AccountingDate;

						PaymentGatewayTransaction tmpTransaction = null;
	                    
		                // Exactly three reply types are accepted and each maps itself to a
		                // transaction; any other type throws "Invalid response".
		                if(zalsatecResponse is Gateways.Zalsatec.Messaging.ZalsatecResponse)
		                {
		                    tmpTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecResponse)zalsatecResponse).ToPaymentGatewayTransaction(pos: request.POS, deviceConfiguration.TerminalId, Logger);
		                }
		                else if(zalsatecResponse is Gateways.Zalsatec.Messaging.ZalsatecErrorResponse22)
		                {
		                    tmpTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecErrorResponse22)zalsatecResponse).ToPaymentGatewayTransaction(pos: request.POS, deviceConfiguration.TerminalId);
		                }
		                else if(zalsatecResponse is Gateways.Zalsatec.Messaging.ZalsatecErrorResponse26)
		                {
		                    tmpTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecErrorResponse26)zalsatecResponse).ToPaymentGatewayTransaction(pos: request.POS, deviceConfiguration.TerminalId);
		                }
		                else
		                {
		                    throw new Exception("Invalid response");
		                }

						// These assignments override whatever the mapping set, for example an
						// original amount of 25.00 is stored as -25.00 with type Storno.
						tmpTransaction.AuthorizationProvider = PaymentGatewayType.ZalsatecZaba;
	                    tmpTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
	                    tmpTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
	                    tmpTransaction.LinkedTransaction = transactionToCancel.TransactionGuid;
	                    tmpTransaction.Amount = transactionToCancel.Amount * -1;
	                    tmpTransaction.UserId = request.UserId;
	                    tmpTransaction.AccountingDate   = accountingDate;
	                    paymentGatewayTransaction = tmpTransaction;
	                }
				}

				// Success is true whenever no exception occurred, even when the transaction itself
				// carries a failure result, so callers must inspect the transaction.
				response.CurrentEcrSequentialNumber = currentEcrNumber;
                response.PaymentGatewayTransaction  = paymentGatewayTransaction;
                response.Success                    = true;

            }
			catch(EcrSdkException ex)
			{
				response.Success           = false;
				response.ErrorMessage      = ex.Message;
				this.LogError(ex.Message, ex);
			}
			catch (Exception ex)
            {
                response.Success      = false;
                response.ErrorMessage = ex.Message;
	            this.LogError(ex.Message, ex);
			}

			return response;
        }

		#endregion

		#region NotSupportedOffline

		/// <summary>
		/// Performs the sale exchange for the public Authorize: it reads both flags again, opens
		/// the device, sends one sale request and maps the reply. An open failure returns a failed
		/// transaction, while send or mapping problems throw to the caller.
		/// </summary>
		private PaymentGatewayTransaction Authorize(decimal amount,
                                                   POS pos,
                                                   int UserID,
                                                   int sequentialNumber,
                                                   DateTime accountingDate,
                                                   IEnumerable<PosCustomConfiguration> customConfigurations,
												   PaymentGatewayDeviceConfiguration configuration,
                                                   PaymentGatewayExtraInfo extraInfo = null)
        {
            PaymentGatewayTransaction paymentGatewayTransaction = null;
            
            bool disableLRCVerification = this.GetDisableLRCVerification(customConfigurations);
            bool omitSequentialNumber  = this.GetOmitSequentialNumber(customConfigurations);

            this.LogInformation("disableLRCVerification=" + disableLRCVerification);
            this.LogInformation("omitSequentialNumber=" + omitSequentialNumber);

			using (Zalsatec.Helpers.ZalsatecDevice zalsatecDevice =  Zalsatec.Helpers.ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum
			                                           (config:  configuration,
			                                            posCustomConfigurations: customConfigurations,
			                                            disableLRCVerification:  disableLRCVerification,
			                                            isDebugMode: this.IsDebugMode, logger: this.Logger, eventAggregator: this.EventAggregator))
			{
				try
	            {
	                this.LogError("ZalsatecZaba.Authorize.OpenPort");
	                zalsatecDevice.Open();
	            }
	            catch (Exception ex)
	            {
	                // The port failure is recorded on a failed Sale transaction carrying the
	                // requested amount, which the caller reports through its result code.
	                this.LogError("ZalsatecZaba.Authorize.OpenPort ERROR: {0}", ex.ToString(), null);
	                paymentGatewayTransaction = new PaymentGatewayTransaction
	                {
	                    AuthorizationProvider        = PaymentGatewayType.ZalsatecZaba,
	                    TerminalId                   = configuration.TerminalId,
	                    TransactionResult            = PaymentGatewayResultCode.AuthorizationFailed,
	                    TransactionDisclaimer        = ex.Message,
	                    TransactionResultInfo        = ex.ToString(),
	                    TransactionType              = PaymentGatewayTransactionType.Sale,
	                    PaymentGatewayDeviceId       = configuration.DeviceId,
	                    Amount                       = amount,
	                    UserId                       = UserID,
	                    AccountingDate               = accountingDate,
	                    DateTime                     = DateTime.Now,
	                    PosId                        = pos.Id,
	                };
				}

				if (paymentGatewayTransaction == null)
	            {
	                DateTime dateTime = DateTime.Now;
	                string errorMessage = null;
					object response = null;
					decimal? forcedTipAmount = null;
					
					// A tip is sent only when it is present and positive, so a zero or negative
					// ForcedTipAmount leaves TransactionAmount2 null.
					if(extraInfo != null && extraInfo.ForcedTipAmount != null && extraInfo.ForcedTipAmount > 0)
					{
						forcedTipAmount = extraInfo.ForcedTipAmount;
					}

					// Both amounts use the same truncating conversion to minor units, for example
					// a 3.75 tip becomes "375".
					var jaldavanZalsatecRequest = new JaldavanZalsatecRequest(this.CountryCode)
					{
						SequentialNumber = $"{sequentialNumber}",
						TransactionType = "01",
						TransactionAmount1 = ((int)(amount * 100)).ToString(),
						TransactionAmount2 = forcedTipAmount != null ? ((int)(forcedTipAmount.Value * 100)).ToString() : null
					};

					// An exception during the send is logged in full and replaced by a fixed
					// communication-error message, so the caller sees that text rather than the
					// original exception.
					try
					{
						response = zalsatecDevice.SendRequestWithRetry(jaldavanZalsatecRequest, out errorMessage);
					}
					catch (Exception ex)
					{
						this.LogError($"Error: {ex.ToString()}");
						throw new Exception("Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
					}

					// A null reply without an exception means the retries gave up, and the out
					// message becomes the thrown text.
					if(response == null)
					{
						throw new Exception(errorMessage);
					}

					PaymentGatewayTransaction tmpTransaction = null;
		            // The same three reply types as in cancellation are accepted; any other type
		            // throws "Invalid response".
		            if(response is Gateways.Zalsatec.Messaging.ZalsatecResponse)
		            {
		                tmpTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecResponse)response).ToPaymentGatewayTransaction(pos: pos, configuration.TerminalId, Logger);
		            }
		            else if(response is Gateways.Zalsatec.Messaging.ZalsatecErrorResponse22)
		            {
		                tmpTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecErrorResponse22)response).ToPaymentGatewayTransaction(pos: pos, configuration.TerminalId);
		            }
		            else if(response is Gateways.Zalsatec.Messaging.ZalsatecErrorResponse26)
		            {
		                tmpTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecErrorResponse26)response).ToPaymentGatewayTransaction(pos: pos, configuration.TerminalId);
		            }
		            else
		            {
		                throw new Exception("Invalid response");
		            }

		            tmpTransaction.AuthorizationProvider = PaymentGatewayType.ZalsatecZaba;
	                tmpTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
	                tmpTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
		            // A mapped amount of zero falls back to the requested amount, so a reply
		            // without an amount still records what was charged, for example 40.00.
		            if (tmpTransaction.Amount == 0)
		            {
		                tmpTransaction.Amount = amount;
		            }

		            tmpTransaction.UserId = UserID;
	                tmpTransaction.AccountingDate   = accountingDate;

					paymentGatewayTransaction = tmpTransaction;
	            }
			}

			return paymentGatewayTransaction;
        }

		/// <summary>
		/// Only the sequential number is checked; validation failures surface as exceptions caught
		/// by Authorize.
		/// </summary>
		private void ValidateRequest(AuthorizeRequest request)
		{
			this.ValidateSequentialNumber(request.EcrSequentialNumber);
		}

		/// <summary>
		/// Mirrors the authorize overload so that a cancellation applies the same sequential number
		/// rule.
		/// </summary>
		private void ValidateRequest(CancelTransactionRequest request)
		{
			this.ValidateSequentialNumber(request.EcrSequentialNumber);
		}

        /// <summary>
        /// Uses the first entry whose Name matches exactly and returns true only for a positive
        /// DecimalValue, for example 1 gives true while 0, a null value or a missing entry give
        /// false. A null collection makes FirstOrDefault throw, which the public methods catch.
        /// </summary>
        private bool GetOmitSequentialNumber(IEnumerable<PosCustomConfiguration> posCustomConfiguration)
        {
            var customConfiguration = posCustomConfiguration.FirstOrDefault(x => x.Name == ZalsatecOmitSequentialNumber);

            var omitSequentialNumber = false;
            if (customConfiguration != null)
            {
                if (customConfiguration.DecimalValue.HasValue)
                {
                    omitSequentialNumber = customConfiguration.DecimalValue.Value > 0;
                }
            }

            return omitSequentialNumber;
        }

        /// <summary>
        /// Applies the same rule to the LRC key: the first exact name match must hold a positive
        /// DecimalValue, and anything else leaves verification on.
        /// </summary>
        private bool GetDisableLRCVerification(IEnumerable<PosCustomConfiguration> posCustomConfiguration)
        {
            var customConfiguration = posCustomConfiguration.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);

            var disableLRCVerification = false;
            if (customConfiguration != null)
            {
                if (customConfiguration.DecimalValue.HasValue)
                {
                    disableLRCVerification = customConfiguration.DecimalValue.Value > 0;
                }
            }

            return disableLRCVerification;
        }

        /// <summary>
        /// Treats the stored card extra info as JSON of a ZalsatecResponse and returns its RRN. Any
        /// exception, including reading RRN when deserialization yields null, is logged and gives
        /// null, so the cancellation is then sent without an RRN.
        /// </summary>
        private string GetRRNFromZalsatecResponse(string cardExtraInfo)
        {
            try
            {
                var zalsatecResponse = JsonConvert.DeserializeObject<Gateways.Zalsatec.Messaging.ZalsatecResponse>(cardExtraInfo);
                return zalsatecResponse.RRN;
            }
            catch(Exception)
            {
                this.Logger?.Invoke(EcrSdkLogLevel.Error, "Could not deserialize Zalsatec response to read RRN.", null, null);
            }

            return null;
        }

		/// <summary>
		/// The operations below throw NotSupportedException instead of returning an unsuccessful
		/// response, so callers must catch it themselves.
		/// </summary>
		public override CardStatusResponse CardStatus(CardStatusRequest request)
		{
			throw new NotSupportedException();
		}

		public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
		{
			throw new NotSupportedException();
		}

		public override CashoutResponse Cashout(CashoutRequest request)
		{
			throw new NotSupportedException();
		}

		public override TopUpResponse TopUp(TopUpRequest request)
		{
			throw new NotSupportedException();
		}

		public override InitializeResponse Initialize(InitializeRequest request)
		{
			throw new NotSupportedException();
		}

		public override CloseDayResponse CloseDay(CloseDayRequest request)
		{
			throw new NotSupportedException();
		}

		public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
		{
			throw new NotSupportedException();
		}

		public override PaymentGatewayCommand[] GetCommandList()
		{
			throw new NotSupportedException();
		}
		
		#endregion NotSupportedOffline

		/// <summary>
		/// Card activation is likewise unsupported and throws rather than returning a response
		/// object.
		/// </summary>
		public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
		{
			throw new NotSupportedException();
		}
	}
}
