/*
 * Drives an offline cashless card device for sales, cancellations, cashouts, balance checks and
 * top-ups. Every device operation first requires a non-empty CashierPassword, used as the event
 * key. It then strips leading 'C' characters from DeviceId, opens a device through
 * EPayDeviceResolver, calls CheckStatus and sends exactly one balance-modify or balance-inquiry
 * message. The reply is converted into a PaymentGatewayTransaction, and the caller's bookkeeping
 * fields (type, accounting date, user, terminal, POS and, in most cases, amount) are stamped onto
 * it afterwards. Exceptions raised inside the public methods' try blocks are turned into responses
 * with Success false and the exception message.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless
{

	// --------------------------------------------------------------
	public class LorvodorEpayOfflineCashlessPaymentGateway : PaymentGatewayBase
	// --------------------------------------------------------------
	{
		/// <summary>
		/// Identifies this gateway; the same value is also written as AuthorizationProvider on
		/// every transaction built from an ErrorMessageResponse.
		/// </summary>
		public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.LORVODOREpayOfflineCashless;


		/// <summary>
		/// Adds no state of its own; the debug flag kept by the base is later passed to
		/// EPayDeviceResolver as IsDebugMode.
		/// </summary>
		public LorvodorEpayOfflineCashlessPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
		{

		}

		public override AuthorizeResponse Authorize(AuthorizeRequest request)
		{
			// Created before the try so that the same object, carrying the originating request, is
			// returned on both the success and the error path.
			var authorizeResponse = new AuthorizeResponse() { Request = request };

			try
			{
				LogInformation("LorvodorEpayOfflineCashless.Authorize");

				var pos = request.POS;
				var order = request.Order;
				// Only the result code and the Failed flag are filled in here; nothing else about
				// the order is saved by this gateway.
				var paymentData = new SaveOrderResult();

				// This is a nullable amount, so the .Value read in the call below throws
				// InvalidOperationException when it is null, and the generic catch turns that into
				// an error response.
				var authorizeAmount = request.AuthorizeAmount;
				var customConfigurations = request.PosCustomConfigurations;
				var currentSequentialNumber = request.EcrSequentialNumber;

				var configuration = request.DeviceConfiguration;
				// Only this entry point checks for a missing configuration up front; the thrown
				// EcrSdkException is caught below and becomes ErrorMessage rather than escaping.
				if (configuration == null)
				{
					var msg = $"Niti jedan ECR uređaj nije pridružen terminau";
					LogError(msg);
					throw new EcrSdkException(msg);
				}


				var gatewayTransaction = Authorize(
					authorizeAmount.Value,
					pos,
					request.User.Id,
					request.AccountingDate,
					configuration,
					customConfigurations,
					request.ExtraInfo
				);

				// Stores the enum as its integer value so the failure can be read from the saved
				// order result.
				paymentData.PaymentGatewayResultCode = (int)gatewayTransaction.TransactionResult;

				// A declined or failed device reply does not clear Success; Success only means the
				// exchange finished without an exception, so callers must read Failed or
				// PaymentGatewayResultCode to know whether the sale went through.
				if (gatewayTransaction.TransactionResult != PaymentGatewayResultCode.Success)
				{
					paymentData.Failed = true;
				}


				// The sequential number is echoed back unchanged; this gateway never advances it.
				authorizeResponse.CurrentEcrSequentialNumber = currentSequentialNumber;
				authorizeResponse.PaymentGatewayTransaction = gatewayTransaction;

				authorizeResponse.SaveOrderResult = paymentData;
				authorizeResponse.Success = true;
			}
			catch (EcrSdkException ex)
			{
				// Both handlers do the same thing, so no exception from inside the try reaches the
				// caller; the message is copied and logged with the exception.
				authorizeResponse.Success = false;
				authorizeResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}
			catch (Exception ex)
			{
				authorizeResponse.Success = false;
				authorizeResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}

			return authorizeResponse;
		}


		public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
		{
			var cancelTransactionResponse = new CancelTransactionResponse() { Request = request };

			try
			{
				LogInformation("LorvodorEpayOfflineCashless.CancelTransaction");


				var originalTransaction = request.Transaction;
				var customConfigurations = request.PosCustomConfigurations;
				var pos = request.POS;
				var userId = request.UserId;
				var terminalId = request.TerminalId;
				var currentSequentialNumber = request.EcrSequentialNumber;


				PaymentGatewayTransaction gatewayTransaction = null;

				// Ako se radi o poništenju nadopune, onda dolazi vraćanje novca na uređaj
				if (originalTransaction.TransactionType == PaymentGatewayTransactionType.TopUpAdd)
				{
					// Storniranje nadopune
					gatewayTransaction = CancelTopUpTransaction(
						originalTransaction,
						request.DeviceConfiguration,
						customConfigurations,
						pos,
						request.AccountingDate,
						userId,
						terminalId
					);
				}
				else
				{
					// Klasično stornno, gdje se novac ne vraća na uređaj
					var configuration = request.DeviceConfiguration;
					// The storno branch repeats the key check itself; a null DeviceConfiguration
					// here raises NullReferenceException, which the generic catch reports.
					if (String.IsNullOrEmpty(configuration.CashierPassword))
					{
						throw new ArgumentNullException("Missing event decryption key");
					}


					var gt = new PaymentGatewayTransaction();

					// Writes the trimmed id back into the request's configuration object, so the
					// caller sees the change. Repeating it is harmless: "C0042" becomes "0042",
					// and a second trim leaves it as is.
					configuration.DeviceId = configuration.DeviceId.TrimStart('C');
					// The using block disposes the device once the single request has been
					// answered; CheckStatus must run before SendRequest on each new device.
					using (var epayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, customConfigurations, Logger, EventAggregator, IsDebugMode))
					{
						epayDevice.CheckStatus();
						// Sends the original amount as positive cents, aimed at the card recorded
						// on the original transaction. The cast truncates: 12.50 gives "1250",
						// while 12.345 gives "1234".
						var modifyBalanceRequest = new ModifyBalanceRequest
						{
							TerminalName = configuration.DeviceId,
							Amount = ((int)(originalTransaction.Amount * 100)).ToString(),
							EventEncryptionKey = configuration.CashierPassword,
							EcrId = configuration.TerminalId.ToString(),
							CardUniqueId = originalTransaction.CardId,
						};

						var msg = epayDevice.SendRequest(modifyBalanceRequest);

						// A reply of any other type leaves gt as the blank transaction created
						// above, and that transaction is still stamped and returned with Success
						// true.
						if (msg is ModifyBalanceResponse)
						{
							gt = (msg as ModifyBalanceResponse).ToPaymentGatewayTransaction();
						}
						else if (msg is ErrorMessageResponse)
						{
							gt = (msg as ErrorMessageResponse).ToPaymentGatewayTransaction();
							gt.AuthorizationProvider = PaymentGatewayType.LORVODOREpayOfflineCashless;
						}

					}

					// Stamped after the device is released, so these values override whatever the
					// reply conversion set. The amount is negated and linked to the original:
					// 12.50 is recorded as -12.50.
					gt.TransactionType = PaymentGatewayTransactionType.Storno;
					gt.AccountingDate = request.AccountingDate;
					gt.PaymentGatewayDeviceId = configuration.DeviceId;
					gt.LinkedTransaction = originalTransaction.TransactionGuid;
					gt.Amount = originalTransaction.Amount * -1;
					gt.UserId = request.UserId;
					gt.TerminalId = configuration.TerminalId;
					gt.PosId = request.POS.Id;


					gatewayTransaction = gt;
				}




				cancelTransactionResponse.CurrentEcrSequentialNumber = currentSequentialNumber;
				cancelTransactionResponse.PaymentGatewayTransaction = gatewayTransaction;


				cancelTransactionResponse.Success = true;
			}
			catch (EcrSdkException ex)
			{
				cancelTransactionResponse.Success = false;
				cancelTransactionResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}
			catch (Exception ex)
			{
				cancelTransactionResponse.Success = false;
				cancelTransactionResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}

			return cancelTransactionResponse;
		}


		public override CashoutResponse Cashout(CashoutRequest request)
		{
			var cashoutResponse = new CashoutResponse() { Request = request };

			try
			{
				LogInformation("LorvodorEpayOfflineCashless.Cashout");


				var configuration = request.DeviceConfiguration;
				var customConfigurations = request.PosCustomConfigurations;
				var accountingDate = request.AccountingDate;
				var userId = request.UserId;
				var posId = request.POS.Id;
				var currentSequentialNumber = request.EcrSequentialNumber;


				// Each operation repeats this key check before any device is opened, so a missing
				// key never reaches the device.
				if (String.IsNullOrEmpty(configuration.CashierPassword))
				{
					throw new ArgumentNullException("Missing event decryption key");
				}

				PaymentGatewayTransaction gatewayTransaction = null;
				var gt = new PaymentGatewayTransaction();

				configuration.DeviceId = configuration.DeviceId.TrimStart('C');
				using (var epayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, customConfigurations, Logger, EventAggregator, IsDebugMode))
				{
					epayDevice.CheckStatus();
					// A zero amount combined with CashoutFlag "1" forms the cashout request;
					// unlike a storno, no card id is supplied.
					var modifyBalanceRequest = new ModifyBalanceRequest
					{
						TerminalName = configuration.DeviceId,
						Amount = "0",
						EventEncryptionKey = configuration.CashierPassword,
						EcrId = configuration.TerminalId.ToString(),
						CashoutFlag = "1",
					};

					var msg = epayDevice.SendRequest(modifyBalanceRequest);

					if (msg is ModifyBalanceResponse)
					{
						gt = (msg as ModifyBalanceResponse).ToPaymentGatewayTransaction();

						// Ovdje namjerno postavaljamo Amount prema Balance iz kartice, zato što sučelje to ne vraća u APDU-u
						gt.Amount = gt.Balance.GetValueOrDefault();
						// Balance is reset to 0 once its value has moved into Amount, so the
						// recorded transaction shows an emptied balance.
						gt.Balance = 0;
					}
					else if (msg is ErrorMessageResponse)
					{
						gt = (msg as ErrorMessageResponse).ToPaymentGatewayTransaction();
						gt.AuthorizationProvider = PaymentGatewayType.LORVODOREpayOfflineCashless;
					}



					// The log lines use the positive amount, because the sign is flipped only
					// after the using block.
					if (gt.TransactionResult == PaymentGatewayResultCode.Success)
					{
						gt.TransactionDisclaimer = "ODOBRENO";

						LogInformation($"SUCCESS - Cashout for card {gt.CardId} for amount {gt.Amount}.");
					}
					else
					{
						LogError($"FAILED - Cashout for card {gt.CardId} for amount {gt.Amount}.");
					}

				}

				gt.TransactionType = PaymentGatewayTransactionType.Cashout;
				gt.AccountingDate = accountingDate;
				// Recorded as money leaving the card. A card balance of 35.00 becomes Amount 35.00
				// above and -35.00 here. On an error reply, whatever amount the conversion
				// produced is negated instead.
				gt.Amount = gt.Amount * -1;
				gt.PaymentGatewayDeviceId = configuration.DeviceId;
				gt.UserId = userId;
				gt.TerminalId = configuration.TerminalId;
				gt.PosId = posId;


				gatewayTransaction = gt;




				cashoutResponse.CurrentEcrSequentialNumber = currentSequentialNumber;
				cashoutResponse.PaymentGatewayTransaction = gatewayTransaction;


				cashoutResponse.Success = true;
			}
			catch (EcrSdkException ex)
			{
				cashoutResponse.Success = false;
				cashoutResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}
			catch (Exception ex)
			{
				cashoutResponse.Success = false;
				cashoutResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}

			return cashoutResponse;
		}


		public override CardStatusResponse CardStatus(CardStatusRequest request)
		{
			var cardStatusResponse = new CardStatusResponse() { Request = request };

			try
			{
				LogInformation("LorvodorEpayOfflineCashless.CardStatus");


				var configuration = request.DeviceConfiguration;
				var customConfigurations = request.PosCustomConfigurations;
				var accountingDate = request.AccountingDate;
				var userId = request.UserId;
				var posId = request.POS.Id;
				var currentSequentialNumber = request.EcrSequentialNumber;


				if (String.IsNullOrEmpty(configuration.CashierPassword))
				{
					throw new ArgumentNullException("Missing event decryption key");
				}

				PaymentGatewayTransaction gatewayTransaction = null;
				var gt = new PaymentGatewayTransaction();

				configuration.DeviceId = configuration.DeviceId.TrimStart('C');

				using (var epayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, customConfigurations, Logger, EventAggregator, IsDebugMode))
				{
					epayDevice.CheckStatus();
					// RequestIdentifier and Language are filled in by the BalanceInquiryRequest
					// constructor; only the terminal name and key are set here, and no amount is
					// sent.
					var balanceInqueryRequest = new BalanceInquiryRequest
					{
						TerminalName = configuration.DeviceId,
						EventEncryptionKey = configuration.CashierPassword
					};

					var msg = epayDevice.SendRequest(balanceInqueryRequest);

					if (msg is BalanceInquiryResponse)
					{
						gt = (msg as BalanceInquiryResponse).ToPaymentGatewayTransaction();
					}
					else if (msg is ErrorMessageResponse)
					{
						gt = (msg as ErrorMessageResponse).ToPaymentGatewayTransaction();
						gt.AuthorizationProvider = PaymentGatewayType.LORVODOREpayOfflineCashless;
					}

				}

				// No Amount is stamped, so the balance and amount fields come only from the reply
				// conversion.
				gt.TransactionType = PaymentGatewayTransactionType.Balance;
				gt.AccountingDate = accountingDate;
				gt.PaymentGatewayDeviceId = configuration.DeviceId;
				gt.UserId = userId;
				gt.TerminalId = configuration.TerminalId;
				gt.PosId = posId;

				gatewayTransaction = gt;





				cardStatusResponse.CurrentEcrSequentialNumber = currentSequentialNumber;
				cardStatusResponse.PaymentGatewayTransaction = gatewayTransaction;


				cardStatusResponse.Success = true;
			}
			catch (EcrSdkException ex)
			{
				cardStatusResponse.Success = false;
				cardStatusResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}
			catch (Exception ex)
			{
				cardStatusResponse.Success = false;
				cardStatusResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}

			return cardStatusResponse;
		}



		public override TopUpResponse TopUp(TopUpRequest request)
		{
			var topUpResponse = new TopUpResponse() { Request = request };

			try
			{
				LogInformation("LorvodorEpayOfflineCashless.TopUp");


				var configuration = request.DeviceConfiguration;
				var customConfigurations = request.PosCustomConfigurations;
				var amount = request.Amount;
				var extraInfo = request.ExtraInfo;
				var accountingDate = request.AccountingDate;
				var currentSequentialNumber = request.EcrSequentialNumber;

				if (String.IsNullOrEmpty(configuration.CashierPassword))
				{
					throw new ArgumentNullException("Missing event decryption key");
				}

				PaymentGatewayTransaction gatewayTransaction = null;
				var gt = new PaymentGatewayTransaction();

				// The trim is done before the device is opened because the resolver receives the
				// same configuration object.
				configuration.DeviceId = configuration.DeviceId.TrimStart('C');

				using (var epayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, customConfigurations, Logger, EventAggregator, IsDebugMode))
				{
					epayDevice.CheckStatus();
					var modifyBalanceRequest = new ModifyBalanceRequest
					{
						TerminalName = configuration.DeviceId,
						Amount = ((int)(amount * 100)).ToString(),
						EventEncryptionKey = configuration.CashierPassword,
						EcrId = configuration.TerminalId.ToString(),
					};

					// EcrData is sent only when ExtraInfo exists and its nullable value is
					// present; ToString renders the underlying value.
					if (extraInfo != null)
					{
						if (extraInfo.LorvodorEpayOfflineCashlessEcrData.HasValue)
						{
							modifyBalanceRequest.EcrData = extraInfo.LorvodorEpayOfflineCashlessEcrData.ToString();
						}
					}

					var msg = epayDevice.SendRequest(modifyBalanceRequest);

					if (msg is ModifyBalanceResponse)
					{
						gt = (msg as ModifyBalanceResponse).ToPaymentGatewayTransaction();
					}
					else if (msg is ErrorMessageResponse)
					{
						gt = (msg as ErrorMessageResponse).ToPaymentGatewayTransaction();
						gt.AuthorizationProvider = PaymentGatewayType.LORVODOREpayOfflineCashless;
					}

					// The fixed disclaimer text is added only on a successful reply; failures keep
					// whatever the conversion set.
					if (gt.TransactionResult == PaymentGatewayResultCode.Success)
					{
						gt.TransactionDisclaimer = "ODOBRENO";
					}
				}

				gt.TransactionType = PaymentGatewayTransactionType.TopUpAdd;
				gt.AccountingDate = accountingDate;
				gt.PaymentGatewayDeviceId = configuration.DeviceId;
				// The requested amount is recorded whatever the device replied, overriding any
				// amount from the reply.
				gt.Amount = amount;
				gt.UserId = request.UserId;
				gt.TerminalId = configuration.TerminalId;
				gt.PosId = request.POS.Id;


				gatewayTransaction = gt;




				topUpResponse.CurrentEcrSequentialNumber = currentSequentialNumber;
				topUpResponse.PaymentGatewayTransaction = gatewayTransaction;


				topUpResponse.Success = true;
			}
			catch (EcrSdkException ex)
			{
				topUpResponse.Success = false;
				topUpResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}
			catch (Exception ex)
			{
				topUpResponse.Success = false;
				topUpResponse.ErrorMessage = ex.Message;

				LogError(ex.Message, ex);
			}

			return topUpResponse;
		}






		/// <summary>
		/// Called only by the public Authorize, which reads its result code; exceptions thrown here
		/// propagate to that method's catch blocks.
		/// </summary>
		private PaymentGatewayTransaction Authorize(decimal amount, POS pos, int userId, DateTime accountingDate, PaymentGatewayDeviceConfiguration configuration, System.Collections.Generic.IEnumerable<PosCustomConfiguration> customConfigurations, PaymentGatewayExtraInfo extraInfo = null)
		{
			if (String.IsNullOrEmpty(configuration.CashierPassword))
			{
				throw new ArgumentNullException("Missing event decryption key");
			}


			var gt = new PaymentGatewayTransaction();

			configuration.DeviceId = configuration.DeviceId.TrimStart('C');
			using (var epayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, customConfigurations, Logger, EventAggregator, IsDebugMode))
			{
				epayDevice.CheckStatus();
				var modifyBalanceRequest = new ModifyBalanceRequest
				{
					TerminalName = configuration.DeviceId,
					Amount = "-" + ((int)(amount * 100)).ToString(),
					EventEncryptionKey = configuration.CashierPassword,
					EcrId = configuration.TerminalId.ToString(),
				};

				var msg = epayDevice.SendRequest(modifyBalanceRequest);

				if (msg is ModifyBalanceResponse)
				{
					gt = (msg as ModifyBalanceResponse).ToPaymentGatewayTransaction();
				}
				else if (msg is ErrorMessageResponse)
				{
					gt = (msg as ErrorMessageResponse).ToPaymentGatewayTransaction();
					gt.AuthorizationProvider = PaymentGatewayType.LORVODOREpayOfflineCashless;
				}
			}

			gt.TransactionType = PaymentGatewayTransactionType.Sale;
			gt.AccountingDate = accountingDate;
			gt.PaymentGatewayDeviceId = configuration.DeviceId;
			// Stored positive, unlike the signed string sent to the device.
			gt.Amount = amount;
			gt.UserId = userId;
			gt.TerminalId = configuration.TerminalId;
			gt.PosId = pos.Id;

			return gt;
		}



		/// <summary>
		/// Reverses a TopUpAdd transaction; it is called only from CancelTransaction, which passes
		/// the original transaction as the first argument.
		/// </summary>
		private PaymentGatewayTransaction CancelTopUpTransaction(PaymentGatewayTransaction PaymentGatewayTransaction, PaymentGatewayDeviceConfiguration configuration, System.Collections.Generic.IEnumerable<PosCustomConfiguration> customConfigurations, POS pos, DateTime accountingDate, int UserId, int? terminalId = null)
		{
			if (String.IsNullOrEmpty(configuration.CashierPassword))
			{
				throw new ArgumentNullException("Missing event decryption key");
			}


			var gt = new PaymentGatewayTransaction();

			configuration.DeviceId = configuration.DeviceId.TrimStart('C');
			using (var epayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, customConfigurations, Logger, EventAggregator, IsDebugMode))
			{
				epayDevice.CheckStatus();

				var modifyBalanceRequest = new ModifyBalanceRequest
				{
					TerminalName = configuration.DeviceId,
					Amount = ((int)(PaymentGatewayTransaction.Amount * -100)).ToString(),
					EventEncryptionKey = configuration.CashierPassword,
					EcrId = configuration.TerminalId.ToString(),
					CardUniqueId = PaymentGatewayTransaction.CardId,
				};

				var msg = epayDevice.SendRequest(modifyBalanceRequest);

				if (msg is ModifyBalanceResponse)
				{
					gt = (msg as ModifyBalanceResponse).ToPaymentGatewayTransaction();
				}
				else if (msg is ErrorMessageResponse)
				{
					gt = (msg as ErrorMessageResponse).ToPaymentGatewayTransaction();
					gt.AuthorizationProvider = PaymentGatewayType.LORVODOREpayOfflineCashless;
				}
			}

			gt.TransactionType = PaymentGatewayTransactionType.TopUpStorno;
			gt.AccountingDate = accountingDate;
			gt.PaymentGatewayDeviceId = configuration.DeviceId;
			gt.LinkedTransaction = PaymentGatewayTransaction.TransactionGuid;
			// The amount and the top-up fee are both negated so the storno offsets the original:
			// 20.00 with a fee of 1.00 is recorded as -20.00 and -1.00, and the two are linked by
			// TransactionGuid.
			gt.Amount = PaymentGatewayTransaction.Amount * -1;
			gt.TopUpFee = PaymentGatewayTransaction.TopUpFee * -1;
			gt.UserId = UserId;
			gt.TerminalId = configuration.TerminalId;
			gt.PosId = pos.Id;


			return gt;
		}

		/// <summary>
		/// These operations throw outside any try block, so the exception reaches the caller
		/// directly instead of coming back as an error response.
		/// </summary>
		public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
		{
			throw new NotImplementedException();
		}

		public override InitializeResponse Initialize(InitializeRequest request)
		{
			throw new NotImplementedException();
		}

		public override CloseDayResponse CloseDay(CloseDayRequest request)
		{
			throw new NotImplementedException();
		}

		public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
		{
			throw new NotImplementedException();
		}

		public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns a new empty array, so this gateway offers no commands for ExecuteCommand.
		/// </summary>
		public override PaymentGatewayCommand[] GetCommandList()
			=> new PaymentGatewayCommand[0];
	}
}
