/*
 * Card gateway that forwards sale and void requests to a separate SOAP-over-HTTP service and maps
 * its replies into PaymentGatewayTransaction objects. Authorize and CancelTransaction each read
 * the service address from the POS custom configurations, build a fresh client, call the service,
 * and copy the reply into the SDK's transaction type by round-tripping it through JSON. Both
 * public methods catch every exception, log it and return a response with Success false and the
 * message, so callers check Success instead of catching. The other gateway operations throw
 * NotSupportedException.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.M2Pay
{
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Messaging;
    using Lorvodor.Ecr.Payments.Sdk.Models;
    using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
    using Newtonsoft.Json;
    using Solnenor.EcrHandpoint.DTO;
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    public class M2PayPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Name of the POS custom configuration whose StringValue overrides the service address.
        /// The first entry with exactly this name is used.
        /// </summary>
        private const string M2PayServiceUrlKey = "M2PayServiceUrl";

        public override PaymentGatewayType PaymentGatewayType
        {
            get
            {
                return PaymentGatewayType.M2PAY;
            }
        }

        public M2PayPaymentGateway(string countryCode, bool isDebugMode)
            : base(countryCode, isDebugMode)
        {

        }

        /// <summary>
        /// Validates the device configuration, delegates the sale to the private overload, and
        /// copies the resulting transaction and the caller's ECR sequential number into the
        /// response. A null AuthorizeAmount makes amount.Value throw InvalidOperationException,
        /// which the general catch turns into a failed response.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var response = new AuthorizeResponse
            {
                Request = request,
            };
            try
            {
                LogInformation("M2Pay.Authorize", null);

                var pos = request.POS;
                var result = new SaveOrderResult();
                var amount = request.AuthorizeAmount;
                var configs = request.PosCustomConfigurations;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                var deviceConfig = request.DeviceConfiguration;
                if (deviceConfig == null)
                {
                    // Without a device configuration the service cannot be told which terminal to
                    // use, so the request fails before any network call.
                    throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");
                }

                var transaction = Authorize(amount.Value, pos, request.User.Id, request.AccountingDate, deviceConfig, configs,
                    extraInfo: request.ExtraInfo);
                result.PaymentGatewayResultCode = (int)transaction.TransactionResult;
                response.CurrentEcrSequentialNumber = ecrSequentialNumber;
                response.PaymentGatewayTransaction = transaction;
                response.SaveOrderResult = result;
                // Success is read from result.Failed of the SaveOrderResult created above. The
                // transaction's own result code is recorded on that object in the preceding lines.
                response.Success = !result.Failed;
            }
            catch (EcrSdkException ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            return response;
        }

        /// <summary>
        /// Voids an earlier transaction by sending its GUID, id, amount and number, together with
        /// the device details, to the service. It returns the reversal as a new transaction tied to
        /// the request's accounting date, user and POS.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse
            {
                Request = request,
            };
            try
            {
                var configuration = request.DeviceConfiguration;
                var customConfigurations = request.PosCustomConfigurations;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                var transaction = request.Transaction;
                string m2payServiceUrl = null;
                // The address is looked up the same way as in the sale path. A missing entry
                // leaves the URL null, and the client factory below then falls back to its default
                // address.
                var m2payServiceUrlConfigurationValue = System.Linq.Enumerable.FirstOrDefault(customConfigurations, x => x.Name == M2PayServiceUrlKey);
                if (m2payServiceUrlConfigurationValue != null)
                {
                    m2payServiceUrl = m2payServiceUrlConfigurationValue.StringValue;
                }
                var client = CreateHandpointServiceClient(m2payServiceUrl);
                // The call blocks until the service replies or the three-minute timeout set on the
                // binding expires. A fault or timeout surfaces as an exception, which the catches
                // below turn into a failed response.
                var newTransaction = client.Void(new VoidRequest
                {
                    Transaction = new PaymentGatewayTransactionDTO
                    {
                        TransactionGuid = transaction.TransactionGuid,
                        TransactionId = transaction.TransactionId,
                        Amount = transaction.Amount,
                        TransactionNumberString = transaction.TransactionNumberString
                    },
                    Device = new PaymentGatewayDeviceConfigurationDTO
                    {
                        DeviceId = configuration.DeviceId,
                        BlagajnikPassword = configuration.CashierPassword,
                        Interface = (int)configuration.InterfaceType,
                        Type = (int)configuration.PaymentGatewayType,
                        TerminalId = configuration.TerminalId
                    }
                });
                if (newTransaction == null)
                {
                    throw new Exception("Servis nije odgovorio");
                }
                // Serializing the service DTO and deserializing it as PaymentGatewayTransaction
                // copies every property whose JSON name matches. Properties absent from the DTO
                // keep their defaults.
                var newPaymentGatewayTransaction = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(JsonConvert.SerializeObject(newTransaction));
                // Negates the amount returned by the service, so a returned 25.00 is stored as
                // -25.00.
                newPaymentGatewayTransaction.Amount *= -1;
                newPaymentGatewayTransaction.AccountingDate = request.AccountingDate;
                newPaymentGatewayTransaction.UserId = request.UserId;
                newPaymentGatewayTransaction.PosId = request.POS.Id;

                response.CurrentEcrSequentialNumber = ecrSequentialNumber;
                response.PaymentGatewayTransaction = newPaymentGatewayTransaction;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            return response;
        }

        /// <summary>
        /// Performs the sale: it resolves the service address, sends the amount in minor units with
        /// the device details, and stamps the mapped transaction with the accounting date, user and
        /// POS. A null reply throws EcrSdkException, so the public Authorize reports it as a
        /// failure.
        /// </summary>
        PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, DateTime accountingDate,
            PaymentGatewayDeviceConfiguration configuration, IEnumerable<PosCustomConfiguration> customConfigurations,
            PaymentGatewayExtraInfo extraInfo = null)
        {
            string m2payServiceUrl = null;
            var m2payServiceUrlConfigurationValue = System.Linq.Enumerable.FirstOrDefault(customConfigurations, x => x.Name == M2PayServiceUrlKey);
            if (m2payServiceUrlConfigurationValue != null)
            {
                m2payServiceUrl = m2payServiceUrlConfigurationValue.StringValue;
            }
            var client = CreateHandpointServiceClient(m2payServiceUrl);
            // The amount goes out as a whole number of minor units. The cast truncates, so 12.345
            // becomes 1234.5 and then 1234.
            var transaction = client.Sale(new SaleRequest
            {
                Amount = (long)(amount * 100),
                Device = new PaymentGatewayDeviceConfigurationDTO
                {
                    DeviceId = configuration.DeviceId,
                    BlagajnikPassword = configuration.CashierPassword,
                    Interface = (int)configuration.InterfaceType,
                    Type = (int)configuration.PaymentGatewayType,
                    TerminalId = configuration.TerminalId
                }
            });
            if (transaction == null)
            {
                throw new EcrSdkException("Servis nije odgovorio");
            }
            // Unlike the void path, this path keeps the amount with the sign the service returned.
            var paymentGatewayTransaction = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(JsonConvert.SerializeObject(transaction));
            paymentGatewayTransaction.AccountingDate = accountingDate;
            paymentGatewayTransaction.UserId = UserID;
            paymentGatewayTransaction.PosId = pos.Id;
            return paymentGatewayTransaction;
        }

        #region Service client

        /// <summary>
        /// Builds a new client for each call. Any absolute URI from the configuration is used as
        /// the endpoint. Null, empty or relative values log an error and fall back to the local
        /// default on port 9556.
        /// </summary>
        HandpointServiceClient CreateHandpointServiceClient(string m2payServiceUrl)
        {
            var address = "http://localhost:9556";
            if (Uri.TryCreate(m2payServiceUrl, UriKind.Absolute, out Uri uri))
            {
                address = uri.AbsoluteUri;
            }
            else
            {
                LogError("Custom M2Pay url is invalid. \"{0}\"", m2payServiceUrl, null);
            }
            // Three-minute send and receive timeouts bound how long a sale or void call can wait
            // for the service.
            var httpBinding = new BasicHttpBinding
            {
                ReceiveTimeout = TimeSpan.FromMinutes(3),
                SendTimeout = TimeSpan.FromMinutes(3)
            };
            var endpoint = new EndpointAddress(address);

            return new HandpointServiceClient(httpBinding, endpoint);
        }

        #endregion

        /// <summary>
        /// The remaining operations are not offered by this gateway and throw NotSupportedException
        /// without catching it, so callers must not route them here.
        /// </summary>
        public override TopUpResponse TopUp(TopUpRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override InitializeResponse Initialize(InitializeRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override CloseDayResponse CloseDay(CloseDayRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override PaymentGatewayCommand[] GetCommandList()
        {
            throw new System.NotSupportedException();
        }
        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            throw new System.NotSupportedException();
        }
    }
}
