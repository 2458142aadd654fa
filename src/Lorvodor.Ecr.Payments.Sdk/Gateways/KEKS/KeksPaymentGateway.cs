/*
 * Runs KEKS payments for the ECR SDK through KeksWebAPI POST calls: a sale is a basket request
 * followed by status polling, and a cancel is a single refund request. Each operation validates
 * its request, applies any POS endpoint override and then builds a PaymentGatewayTransaction from
 * the service reply. Both operations report failure through the response object instead of letting
 * exceptions escape. The endpoint and transaction timeout are instance fields, and a POS override
 * of either stays in effect for later calls on the same instance. The other gateway operations
 * throw NotImplementedException.
 */
using Lorvodor.Ecr.Payments.Sdk.Gateways.KEKS.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Constants;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.KEKS
{
    public class KeksPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Stamped as CardCompanyName on every sale and storno record.
        /// </summary>
        private readonly string _cardCompanyName = "KEKS";
        /// <summary>
        /// Chosen in the constructor by the debug flag; SetEndpoint can replace it, and the new
        /// value persists on this instance.
        /// </summary>
        private string _endpoint;

        /// <summary>
        /// Only Approved is compared against anywhere below; any other or missing code is treated
        /// as not approved.
        /// </summary>
        private enum StatusCodes
        {
            Approved = 0,
            Denied = 1,
            ProcessingStarted = -1,
            ApprovalNotReceived = -2,
            TransactionNotFound = -3
        }

        /// <summary>
        /// Used twice: it is sent to the service in the basket request, and it sets how many
        /// one-second status polls Authorize makes.
        /// </summary>
        private int _transactionTimeoutMs;
        /// <summary>
        /// Per-call timeout passed to every KeksWebAPI request.
        /// </summary>
        private int _requestTimeoutMs;

		private const string KEKS_PAY_TRANSACTION_TIMEOUT = "KeksPay.TransactionTimeout";
		private const string KEKS_PAY_ENDPOINT = "KeksPay.Endpoint";

		public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.KEKS;

		public KeksPaymentGateway(string countryCode, bool isDebugMode)
            : base(countryCode, isDebugMode)
        {
            if (isDebugMode)
            {
                _endpoint = "https://kekspaytest.example/";
                _transactionTimeoutMs = 30000;
                _requestTimeoutMs = 10000;
            }
            else
            {
                _endpoint = "https://kekspay.example/";
                _transactionTimeoutMs = 30000;
                _requestTimeoutMs = 10000;
            }
        }

        #region Authorize

        /// <summary>
        /// Sends the order basket, polls the basket status once a second until it is approved or
        /// the timeout runs out, then returns a Sale transaction; any failure comes back as Success
        /// false with an error message.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            AuthorizeResponse response = new AuthorizeResponse()
            {
                Request = request
            };

            POS pos = request.POS;
            Order order = request.Order;
            SaveOrderResult saveOrder = new SaveOrderResult();
            decimal? authorizeAmount = request.AuthorizeAmount;
            IEnumerable<PosCustomConfiguration> posCustomConfigurations = request.PosCustomConfigurations;

            PaymentGatewayDeviceConfiguration deviceConfiguration = request.DeviceConfiguration;

            // Falls back to 0 when there is no device configuration; ValidateRequest then throws
            // anyway.
            int terminalId = deviceConfiguration?.TerminalId ?? 0;
            int currentEcrSequentialNumber = request.EcrSequentialNumber;

            try
            {
                LogInformation("Keks.Authorize");

                // Validation must come first, because the code below reads deviceConfiguration
                // fields without null checks.
                ValidateRequest(request);
                SetEndpoint(posCustomConfigurations);

                //KeksPay.TransactionTimeout
                var kekspayTimeout = posCustomConfigurations?.FirstOrDefault(x => x.Name == KEKS_PAY_TRANSACTION_TIMEOUT);
                if (kekspayTimeout != null)
                {
                    //decimalValue is in seconds
                    _transactionTimeoutMs = (int)(kekspayTimeout.DecimalValue.Value * 1000);

                    LogInformation(string.Format("Custom timeout read {0}", _transactionTimeoutMs));
                }

                // A fresh id for each sale; it goes into the basket and every status request and
                // is stored as TransactionNumberString, which CancelTransaction later sends back
                // as bill_id.
                string billId = Guid.NewGuid().ToString();
                bool isSuccess = false;
                string transactionResult = null;
                string transactionId = null;

                //send basket request

                BasketRequest basketRequest = new BasketRequest()
                {
                    Hash = deviceConfiguration.Cashier,
                    Amount = authorizeAmount.Value,
                    BillId = billId,
                    Currency = CountrySettingsFactory.GetCountrySettings(this.CountryCode).GetValuteISO4217(request.AccountingDate),
                    Epochtime = DateTime.Now,
                    Tid = deviceConfiguration.DeviceId,
                    TimeoutInMilliseconds = _transactionTimeoutMs,
                    Basket = BasketItem.FromOrderItems(order.OrderItems)
                };

                KeksWebAPI api = new KeksWebAPI();

                // The cashier value travels as Hash in the body, while CashierPassword is passed
                // separately to the API call.
                var basketResponse = api.RequestPost<BasketResponse, BasketRequest>(_endpoint, "basket", deviceConfiguration.CashierPassword, this._requestTimeoutMs, basketRequest, this.Logger);

                LogInformation($"Sending basket request:\r\n{JsonConvert.SerializeObject(basketRequest, Newtonsoft.Json.Formatting.Indented)}");

                // A null StatusCode also differs from 0, so a reply without a status is rejected
                // here.
                if (basketResponse.Payload.StatusCode != (int)StatusCodes.Approved)
                {
                    saveOrder.Failed = true;
                    string errorMessage = "Transakcija neuspjela: " + basketResponse.Payload.Message;
                    saveOrder.ErrorMessage = errorMessage;
                    saveOrder.PaymentGatewayResultCode = (int)PaymentGatewayResultCode.Unsuccessful;
                    throw new Models.Exceptions.EcrSdkException(errorMessage);
                }

                transactionId = basketResponse.Payload.TransactionId;

                //loop status requests until received status success (0)
                Response<StatusResponse> statusResponse = null;

                // Integer division sets the poll count: 30000 ms gives 30 polls and 2500 ms gives
                // 2. Each poll waits one second first, so the total wait also includes request
                // time.
                for (int i = 0; i < (_transactionTimeoutMs / 1000); i++)
                {
                    Thread.Sleep((int)TimeSpan.FromSeconds(1).TotalMilliseconds);

                    StatusRequest statusRequest = new StatusRequest()
                    {
                        Hash = deviceConfiguration.Cashier,
                        TransactionId = basketResponse.Payload.TransactionId,
                        Amount = authorizeAmount.Value,
                        BillId = billId,
                        Epochtime = DateTime.Now,
                        Tid = deviceConfiguration.DeviceId
                    };

                    statusResponse = api.RequestPost<StatusResponse, StatusRequest>(_endpoint, "statusbasket", deviceConfiguration.CashierPassword, this._requestTimeoutMs, statusRequest, this.Logger);

                    // Only approval ends the loop early; a denied status keeps polling until the
                    // iterations run out, and the last reply decides.
                    if (statusResponse.Payload.StatusCode == (int)StatusCodes.Approved)
                    {
                        break;
                    }
                }

                LogInformation($"Last status response:\r\n{JsonConvert.SerializeObject(statusResponse, Newtonsoft.Json.Formatting.Indented)}");

                // statusResponse stays null only when the loop ran zero times, i.e. a timeout
                // below 1000 ms.
                if (statusResponse != null && statusResponse.Payload.StatusCode == (int)StatusCodes.Approved)
                {
                    saveOrder.PaymentGatewayResultCode = ((int)PaymentGatewayResultCode.Success);
                    // transactionResult has not been set by this point, so the fixed approval text
                    // is used.
                    if (string.IsNullOrEmpty(transactionResult))
                    {
                        transactionResult = "ODOBRENO";
                    }

                    isSuccess = true;
                }
                else
                {
                    if (string.IsNullOrEmpty(transactionResult))
                    {
                        transactionResult = "ODBIJENO";
                    }
                    saveOrder.Failed = true;
                    string errorMessage = "Transakcija neuspjela: " + statusResponse.Payload.Message;
                    saveOrder.ErrorMessage = errorMessage;
                    saveOrder.PaymentGatewayResultCode = ((int)PaymentGatewayResultCode.Unsuccessful);
                    throw new Models.Exceptions.EcrSdkException(errorMessage);
                }

                // Reached only on approval, because the failure branch above throws, so the
                // isSuccess ternaries take their success values here.
                PaymentGatewayTransaction pgTransaction = new PaymentGatewayTransaction()
                {
                    DateTime = DateTime.Now,
                    Amount = authorizeAmount.Value,
                    AuthorizationProvider = PaymentGatewayType.KEKS,
                    CardCompanyName = _cardCompanyName,
                    TransactionId = transactionId,
                    TransactionDisclaimer = transactionResult,
                    TransactionResultInfo = isSuccess ? transactionResult : "ODBIJENO",
                    TransactionResult = isSuccess ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.Unsuccessful,
                    TransactionType = PaymentGatewayTransactionType.Sale,
                    UserId = request.User?.Id,
                    PaymentMethodId = order.PaymentMethod.Id,
                    SelectedPaymentMethodId = order.PaymentMethod.Id,
                    PaymentGatewayDeviceId = deviceConfiguration.DeviceId,
                    PosId = pos.Id,
                    TransactionNumberString = billId,
                    AccountingDate = request.AccountingDate,
                    TerminalId = terminalId
                };

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.PaymentGatewayTransaction = pgTransaction;
                response.SaveOrderResult = saveOrder;
                // True here, since every failure path has already thrown.
                response.Success = !saveOrder.Failed;
            }
            catch (EcrSdkException ex)
            {
                // Covers validation failures and rejected basket or status replies; the
                // SaveOrderResult is attached, marked failed.
                saveOrder.Failed = true;
                saveOrder.ErrorMessage = "Transakcija neuspjela: " + ex.Message;
                response.SaveOrderResult = saveOrder;
                response.Success = false;
                response.ErrorMessage = ex.Message;

                LogError($"Keks.Authorize - Failed\r\n{ex.ToString()}", ex);
            }
            catch (Exception ex)
            {
                // Unexpected errors, such as a null order or a missing amount, leave
                // SaveOrderResult unset on the response.
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }

            return response;
        }
        #endregion

        /// <summary>
        /// Refunds a previous KEKS sale with one keksrefund call and, on approval, returns a Storno
        /// transaction linked to the original with a negated amount.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            CancelTransactionResponse response = new CancelTransactionResponse()
            {
                Request = request
            };

            try
            {
                // Guarantees that the device configuration and the original transaction are
                // non-null before they are dereferenced below.
                ValidateRequest(request);
                SetEndpoint(request.PosCustomConfigurations);

                PaymentGatewayDeviceConfiguration deviceConfiguration = request.DeviceConfiguration;
                PaymentGatewayTransaction original = request.Transaction;
                POS pos = request.POS;

                bool success = false;
                string resultDescription = null;
                string transactionId = null;

                int currentEcrSequentialNumber = request.EcrSequentialNumber;
                // The bill id stored at authorize time identifies the sale to the service,
                // together with its transaction id.
                string transactionNumberString = original.TransactionNumberString;
                string originalTransactionId = original.TransactionId;

                // Always refunds the full original amount.
                RefundRequest refundRequest = new RefundRequest()
                {
                    Hash = deviceConfiguration.Cashier,
                    Amount = original.Amount,
                    BillId = transactionNumberString,
                    TransactionId = originalTransactionId,
                    Tid = deviceConfiguration.DeviceId
                };

                LogInformation($"Refund request:\r\n{JsonConvert.SerializeObject(refundRequest, Newtonsoft.Json.Formatting.Indented)}");

                KeksWebAPI api = new KeksWebAPI();

                Response<RefundResponse> refundResponse = api.RequestPost<RefundResponse, RefundRequest>(_endpoint, "keksrefund", deviceConfiguration.CashierPassword, this._requestTimeoutMs, refundRequest, this.Logger);

                LogInformation($"Refund response:\r\n{JsonConvert.SerializeObject(refundResponse, Newtonsoft.Json.Formatting.Indented)}");

                // Approval needs a status that is present and equal to 0.
                if (refundResponse.Payload.StatusCode != null && refundResponse.Payload.StatusCode.Value == (int)StatusCodes.Approved)
                {
                    success = true;
                    resultDescription = refundResponse.Payload.Message;
                    transactionId = refundResponse.Payload.TransactionId;
                }
                else
                {
                    success = false;
                    // Falls back to the base Exception field when the reply has no Message.
                    resultDescription = refundResponse.Payload.Message ?? refundResponse.Payload.Exception;
                }

                if (!success)
                {
                    // Throwing lands in the EcrSdkException catch, so a rejected refund yields
                    // Success false and no transaction.
                    throw new EcrSdkException(string.Format("Storno nije uspio!\nPogreška: {0}", resultDescription));
                }

                PaymentGatewayTransaction pgTransaction = new PaymentGatewayTransaction()
                {
                    PosId = pos.Id,
                    AccountingDate = request.AccountingDate,
                    AuthorizationProvider = PaymentGatewayType.KEKS,
                    CardCompanyName = _cardCompanyName,
                    UserId = request.UserId,

                    TransactionId = transactionId,
                    TransactionNumberString = transactionNumberString,
                    TransactionDisclaimer = resultDescription,

                    TransactionResult = success ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.Unsuccessful,
                    TransactionResultInfo = success ? "ODOBRENO" : ("ODBIJENO - " + resultDescription),
                    TerminalId = request.TerminalId,
                    PaymentGatewayDeviceId = deviceConfiguration.DeviceId,
                    TransactionType = PaymentGatewayTransactionType.Storno,
                    LinkedTransaction = original.TransactionGuid,

                    Amount = original.Amount * -1
                };

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.PaymentGatewayTransaction = pgTransaction;
                response.Success = true;

            }
            catch (EcrSdkException ex1)
            {
                response.Success = false;
                response.ErrorMessage = ex1.Message;
                LogError(ex1.Message, ex1);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }

            return response;
        }

        public override TopUpResponse TopUp(TopUpRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new NotImplementedException();
        }

        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new NotImplementedException();
        }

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

        public override PaymentGatewayCommand[] GetCommandList()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A missing, empty or whitespace override leaves the current endpoint as it was, including
        /// any override set by an earlier call.
        /// </summary>
        private void SetEndpoint(IEnumerable<PosCustomConfiguration> posCustomConfigurations)
        {
            //KeksPay.Endpoint replaces the fixed endpoint (e.g. a local stand-in)
            var endpoint = posCustomConfigurations?.FirstOrDefault(x => x.Name == KEKS_PAY_ENDPOINT);
            if (endpoint != null && !string.IsNullOrWhiteSpace(endpoint.StringValue))
                _endpoint = endpoint.StringValue;
        }

        /// <summary>
        /// Only checks the device configuration; the thrown EcrSdkException is caught by Authorize
        /// and reported as a failed order.
        /// </summary>
        private void ValidateRequest(AuthorizeRequest request)
        {
            if (request.DeviceConfiguration == null)
            {
                throw new Models.Exceptions.EcrSdkException("KEKS Terminal nije konfiguriran za ovu blagajnu");
            }

            DateTime accountingDate = request.AccountingDate;
        }

        /// <summary>
        /// Also requires the original transaction, because CancelTransaction reads its amount, bill
        /// id and ids.
        /// </summary>
        private void ValidateRequest(CancelTransactionRequest request)
        {
            PaymentGatewayDeviceConfiguration deviceConfiguration = request.DeviceConfiguration;
            PaymentGatewayTransaction original = request.Transaction;

            if (deviceConfiguration == null)
            {
                throw new Models.Exceptions.EcrSdkException("KEKS Terminal nije konfiguriran za ovu blagajnu");
            }
            if (original == null)
            {
                throw new Models.Exceptions.EcrSdkException("Original transaction is missing");
            }

            DateTime accountingDate = request.AccountingDate;
        }
    }
}
