/*
 * Sells and reverses digital vouchers for the point of sale through a VoucherImageClient, and
 * records each outcome as a PaymentGatewayTransaction. Authorize reads the voucher id and
 * denomination from the first order item's external code, buys the voucher, and packs the
 * username, id and denomination into TransactionSequence. CancelTransaction unpacks those three
 * values with GetVoucherImageParametersFromTransaction and sends them back with the stored
 * authorization code to reverse the sale. Both methods map the gateway's response code the same
 * way, through the shared ResponseCodes table. Errors from the voucher call end up in the
 * transaction's result and disclaimer, while other errors end up in the response's Success and
 * ErrorMessage.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using VoucherImageDll;
using VoucherImageDll.Domain;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.TrilixDigitalGoods
{
    public class TrilixDigitalGoodsPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Maps gateway response codes to readable names, which are appended after the raw code in
        /// TransactionResultInfo. For example, code "084" becomes "084
        /// RESPONSE_CODE_LIMIT_REACHED_OR_NO_VOUCHER_IN_STORAGE". Lookups are exact string matches,
        /// so a code is found only if its form and leading zeros match a key. The field is public,
        /// static and mutable, so any change to it affects every instance.
        /// </summary>
        public static Dictionary<string, string> ResponseCodes =
            new Dictionary<string, string>
            {
                {"000","RESPONSE_CODE_SUCCESSFUL"},
                {"001","RESPONSE_CODE_INVALID_REQUEST"},
                {"002","RESPONSE_CODE_INVALID_PASSWORD"},
                {"003","RESPONSE_CODE_EXCEPTION"},
                {"004","RESPONSE_CODE_INVALID_TID"},
                {"006","RESPONSE_CODE_TIMEOUT"},
                {"007","RESPONSE_CODE_INVALID_PRODUCT_SELECTED"},
                {"008","RESPONSE_CODE_CANCEL_OR_PAYOUT_TIME_EXPIRED"},
                {"009","RESPONSE_CODE_SCR_DOES_NOT_EXIST"},
                {"010","RESPONSE_CODE_SCR_NOT_SOLD"},
                {"011","RESPONSE_CODE_TICKET_OR_SCR_HAS_NO_WINNINGS"},
                {"012","RESPONSE_CODE_SCR_ALREADY_SOLD"},
                {"013","RESPONSE_CODE_SCR_WRONG_PIN"},
                {"014","RESPONSE_CODE_TICKET_OR_SCR_ALREADY_PAYED_OUT"},
                {"015","RESPONSE_CODE_SCR_WRONG_BARCODE"},
                {"016","RESPONSE_CODE_TICKET_OR_SCR_HAS_WINNINGS_PAYOUT_ONLY_IN_HL"},
                {"017","RESPONSE_CODE_PAYOUT_TICKET_ALREADY_CANCELED"},
                {"018","RESPONSE_CODE_NON_EXISTENT_OR_WRONG_TEMPLATE"},
                {"019","RESPONSE_CODE_SALESPOINT_NOT_ACTIVATED_IN_HL"},
                {"020","RESPONSE_CODE_CANCEL_OR_PAYOUT_TICKET_DOES_NOT_EXIST"},
                {"021","RESPONSE_CODE_TICKET_SCR_REQUEST_BAD_INPUT_PARAMETER"},
                {"022","RESPONSE_CODE_UNKNOWN_GAME"},
                {"023","RESPONSE_CODE_SCR_PAYOUT_FORBIDDEN"},
                {"024","RESPONSE_CODE_TRANSACTION_NOT_FOUND"},
                {"025","RESPONSE_CODE_TRANSACTION_ALREADY_SUSPICIOUS"},
                {"026","RESPONSE_CODE_TRANSACTION_ALREADY_CANCELED"},
                {"027","RESPONSE_CODE_PAYOUT_TICKET_NOT_PROCESSED_YET"},
                {"50","RESPONSE_CODE_DECLINE_GENERAL"},
                {"059","RESPONSE_CODE_SERVICES_UNAVAILABLE_OR_DEACTIVATED"},
                {"067","RESPONSE_CODE_WORKING_HOURS_EXCEEDED"},
                {"073","RESPONSE_CODE_SERVICE_NOT_FOUND_OR_DELETED"},
                {"084","RESPONSE_CODE_LIMIT_REACHED_OR_NO_VOUCHER_IN_STORAGE"},
                {"811","RESPONSE_CODE_SYSTEM_ERROR"}
            };

        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.TrilixDigitalGoods;

        /// <summary>
        /// No setup of its own; the country code and debug flag are passed unchanged to
        /// PaymentGatewayBase.
        /// </summary>
        public TrilixDigitalGoodsPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
            
        }

        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            #region read input
            // The response is created before the try block so that every catch below can fill in
            // Success and ErrorMessage on it and still return it.
            var response = new AuthorizeResponse { Request = request };

            try
            {
                // A new client is created for each call, and no client state is kept between
                // Authorize and CancelTransaction.
                var imgClient = new VoucherImageClient();

                LogInformation($"TrilixDigitalGoods.Authorize");

                var deviceConfig = request.DeviceConfiguration;
                var pos = request.POS;
                var order = request.Order;
                var saveOrderResult = new SaveOrderResult();
                var saleAmount = request.AuthorizeAmount;
                var posCustomConfigurations = request.PosCustomConfigurations;

                var accountingDate = request.AccountingDate;
                var ecrSequenceNumberInCurrentTerminalSession = request.EcrSequentialNumber;
                #endregion read input

                var transactionRequest = new PaymentGatewayTransaction
                {
                    PosId = pos.Id,
                    AccountingDate = accountingDate,
                    AuthorizationProvider = PaymentGatewayType.TrilixDigitalGoods,
                    UserId = request.User.Id,
                    TransactionType = PaymentGatewayTransactionType.Sale,
                    PaymentMethodId = order.PaymentMethod.Id,
                };

                // Only the first order item is read. Its external code is split on ';' with empty
                // entries removed, so "X;1234;500" gives voucher id "1234" and denomination "500".
                // A code with fewer than three non-empty parts throws IndexOutOfRangeException,
                // which the outer catch turns into Success = false.
                var fields = order.OrderItems.First().Product.ExternalCode.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                var voucherId = fields[1];
                var voucherDenomination = fields[2];
                // A null DisplayName falls back to Name, but an empty DisplayName does not.
                var username = request.User.DisplayName ?? request.User.Name;

                // Stores the purchase parameters in the form "username|M|voucherId|denomination".
                // GetVoucherImageParametersFromTransaction later splits this on '|' and needs
                // exactly four parts, so this format and that parser must change together.
                transactionRequest.TransactionSequence = string.Format("{0}|M|{1}|{2}", username, voucherId, voucherDenomination);

                decimal amount = 0.00M;
                // The denomination is treated as minor units: "500" gives an Amount of 5.00. Zero,
                // negative or unparsable text leaves Amount at the value the transaction object
                // was created with.
                if (decimal.TryParse(voucherDenomination, out amount))
                {
                    if (amount > 0)
                    {
                        transactionRequest.Amount = amount / 100;
                    }
                }

                // This inner try keeps a failed purchase call from reaching the outer catches. The
                // transaction is still attached to the response, marked AuthorizationFailed, with
                // the exception message as its disclaimer.
                try
                {
                    LogInformation($"VoucherImagePurchase(\"{username}\", \"M\", \"{voucherId}\", \"{voucherDenomination}\", null)");

                    var voucherStampImg = imgClient.VoucherImagePurchase(username, "M", voucherId, voucherDenomination, null);

                    // Serializing the response only feeds the log; a failure here is logged and
                    // processing continues.
                    try
                    {
                        string result = JsonConvert.SerializeObject(voucherStampImg);
                        LogInformation("VoucherImagePurchaseResponse:\r\n{0}", result);
                    }
                    catch (Exception ex)
                    {
                        LogError($"VoucherImagePurchaseResponse:\r\n{ex}", ex);
                    }

                    if (response != null)
                    {
                        transactionRequest.SlipText = voucherStampImg.Ticket;

                        transactionRequest.TransactionId = voucherStampImg.TransactionId;

                        long issuerTransactionId = 0;

                        // TransactionId is always copied as text, but TransactionNumber is set
                        // only when the id parses as a long; otherwise it keeps its default.
                        if (long.TryParse(voucherStampImg.TransactionId, out issuerTransactionId))
                        {
                            transactionRequest.TransactionNumber = issuerTransactionId;
                        }

                        string resultInfo = null;
                        // A code missing from the table is stored as is, without a name. A null
                        // code makes TryGetValue throw ArgumentNullException, which the inner
                        // catch records as AuthorizationFailed.
                        if (ResponseCodes.TryGetValue(voucherStampImg.ResponseCode, out resultInfo))
                        {
                            transactionRequest.TransactionResultInfo = voucherStampImg.ResponseCode + " " + resultInfo;
                        }
                        else
                            transactionRequest.TransactionResultInfo = voucherStampImg.ResponseCode;

                        // Only the exact code "000" counts as success. On success the product
                        // serial number becomes the AuthorizationCode, which CancelTransaction
                        // later sends back to reverse this voucher.
                        if (voucherStampImg.ResponseCode == "000")
                        {
                            transactionRequest.TransactionResult = PaymentGatewayResultCode.Success;
                            transactionRequest.AuthorizationCode = voucherStampImg.ProductSerialNumber;
                            transactionRequest.TransactionDisclaimer = "Transakcija uspješna";
                        }
                        else
                        {
                            // On failure the disclaimer repeats the code and its name, so the
                            // cashier sees why the gateway declined.
                            transactionRequest.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                            transactionRequest.TransactionDisclaimer = transactionRequest.TransactionResultInfo;
                        }
                    }
                    else
                    {

                        transactionRequest.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                        transactionRequest.TransactionDisclaimer = "Nepoznata greška";
                    }
                }
                catch (Exception ex)
                {
                    LogError($"TrilixDigitalGoods.ChargeVoucher: {ex.ToString()}", ex);

                    transactionRequest.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    transactionRequest.TransactionDisclaimer = ex.Message;
                }

                response.PaymentGatewayTransaction = transactionRequest;
                response.CurrentEcrSequentialNumber = ecrSequenceNumberInCurrentTerminalSession;
                response.SaveOrderResult = saveOrderResult;
                // Success is taken from saveOrderResult, not from the gateway outcome, so a
                // declined voucher can still return Success = true. Callers must check
                // PaymentGatewayTransaction.TransactionResult to learn whether the voucher was
                // sold.
                response.Success = !saveOrderResult.Failed;
            }
            catch (EcrSdkException ecrSdkException)
            {
                response.Success = false;
                response.ErrorMessage = ecrSdkException.Message;

                LogError(ecrSdkException.Message, ecrSdkException);
            }
            catch (Exception exception)
            {
                response.Success = false;
                response.ErrorMessage = exception.Message;

                LogError(exception.Message, exception);
            }

            return response;
        }
        /// <summary>
        /// Reverses a voucher sale. Unlike Authorize, it rebuilds the purchase parameters from the
        /// stored transaction instead of from the order.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse { Request = request };

            try
            {
                var imgClient = new VoucherImageClient();

                #region read input
                var ecrSequenceNumberInCurrentTerminalSession = request.EcrSequentialNumber;
                var transaction = request.Transaction;
                var extraInfo = request.ExtraInfo;
                var pos = request.POS;
                var accountingDate = request.AccountingDate;
                var userId = request.UserId;
                #endregion read input

                // The last-transaction check runs only when ExtraInfo is supplied. When it fails,
                // the EcrSdkException is caught below and returned as Success = false with its
                // message, before the gateway is contacted.
                if (extraInfo != null)
                {
                    if (!(transaction.Id == extraInfo.LastTransactionId))
                    {
                        LogError($"Transaction {transaction.TransactionGuid} is not last transaction. Aborting....");
                        throw new EcrSdkException("Na blagajni je moguće stornirati samo zadnju transakciju!");
                    }
                }

                #region map request data
                var transactionRequest = new PaymentGatewayTransaction
                {
                    PosId = pos.Id,
                    AccountingDate = accountingDate,
                    AuthorizationProvider = PaymentGatewayType.TrilixDigitalGoods,
                    UserId = userId,
                    TransactionType = PaymentGatewayTransactionType.Storno,
                    LinkedTransaction = transaction.TransactionGuid,
                    Amount = transaction.Amount * -1
                };
                #endregion map request data

                string username, voucherId, voucherDenomination;
                // If TransactionSequence is missing or malformed, all three values come back empty
                // and are still sent to the gateway.
                GetVoucherImageParametersFromTransaction(transaction, out username, out voucherId, out voucherDenomination);

                try
                {
                    LogInformation($"VoucherImageCancel(\"{username}\", \"M\", \"{voucherId}\", \"{voucherDenomination}\", )");

                    // Besides the rebuilt parameters, the cancel call sends the original
                    // AuthorizationCode, which is the serial number stored by a successful
                    // Authorize.
                    var voucherBackImg = imgClient.VoucherImageCancel(username, "M", voucherId, voucherDenomination, transaction.AuthorizationCode, null);

                    try
                    {
                        string result = JsonConvert.SerializeObject(voucherBackImg);
                        LogError("VoucherImageCancelResponse:\r\n{0}", result, null);
                    }
                    catch (Exception ex)
                    {
                        LogError("VoucherImageCancelResponse:\r\n{0}", ex);
                    }

                    if (response != null)
                    {
                        transactionRequest.SlipText = voucherBackImg.Ticket;

                        transactionRequest.TransactionId = voucherBackImg.TransactionId;

                        long issuerTransactionId = 0;

                        if (long.TryParse(voucherBackImg.TransactionId, out issuerTransactionId))
                        {
                            transactionRequest.TransactionNumber = issuerTransactionId;
                        }

                        string resultInfo = null;
                        if (ResponseCodes.TryGetValue(voucherBackImg.ResponseCode, out resultInfo))
                        {
                            transactionRequest.TransactionResultInfo = voucherBackImg.ResponseCode + " " + resultInfo;
                        }
                        else
                            transactionRequest.TransactionResultInfo = voucherBackImg.ResponseCode;

                        // The same "000" rule as in Authorize decides whether the reversal
                        // succeeded.
                        if (voucherBackImg.ResponseCode == "000")
                        {
                            transactionRequest.TransactionResult = PaymentGatewayResultCode.Success;
                            transactionRequest.AuthorizationCode = voucherBackImg.ProductSerialNumber;
                            transactionRequest.TransactionDisclaimer = "Transakcija uspješna";

                            // Printing runs only after a successful reversal. A print failure is
                            // logged but does not change the result, so the storno stays marked as
                            // successful.
                            if (!imgClient.PrintVoucherCancelImage(voucherBackImg.Ticket))
                            {
                                LogError("Could not print VoucherImageCancelResponse");
                            }

                        }
                        else
                        {
                            transactionRequest.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                            transactionRequest.TransactionDisclaimer = transactionRequest.TransactionResultInfo;
                        }
                    }
                    else
                    {
                        transactionRequest.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                        transactionRequest.TransactionDisclaimer = "Nepoznata greška";
                    }

                }
                catch (Exception ex)
                {
                    LogError($"TrilixDigitalGoods.CancelTransaction: {ex.ToString()}", ex);

                    transactionRequest.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    transactionRequest.TransactionDisclaimer = ex.Message;
                }

                response.PaymentGatewayTransaction = transactionRequest;
                response.CurrentEcrSequentialNumber = ecrSequenceNumberInCurrentTerminalSession;
                // Success is true whenever the gateway step completes, even if it was declined or
                // threw. The reversal outcome is carried only in TransactionResult.
                response.Success = true;
            }
            catch (EcrSdkException ecrSdkException)
            {
                response.Success = false;
                response.ErrorMessage = ecrSdkException.Message;

                LogError(ecrSdkException.Message, ecrSdkException); 
            }
            catch (Exception exception)
            {
                response.Success = false;
                response.ErrorMessage = exception.Message;

                LogError(exception.Message, exception);
            }

            return response;
        }

        /// <summary>
        /// Splits the "username|M|voucherId|denomination" sequence built by Authorize. Part 1 is
        /// skipped. Empty parts are kept, so a username that contains '|' changes the part count
        /// and all three outputs stay empty.
        /// </summary>
        private void GetVoucherImageParametersFromTransaction(PaymentGatewayTransaction transaction, out string username, out string voucherId, out string voucherDenomination)
        {
            // The outputs start as empty strings, so callers always get non-null values, even when
            // the sequence cannot be parsed.
            username = "";
            voucherId = "";
            voucherDenomination = "";

            string[] fields = new string[0];

            if (!string.IsNullOrEmpty(transaction.TransactionSequence))
            {
                fields = transaction.TransactionSequence.Split("|".ToCharArray());
            }

            // Exactly four parts are required. For example, "ana|M|1234|500" gives "ana", "1234"
            // and "500", and any other count leaves the empty defaults in place.
            if (fields.Length == 4)
            {
                username = fields[0];
                voucherId = fields[2];
                voucherDenomination = fields[3];
            }
        }
        
        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new NotImplementedException();
        }

        public override TopUpResponse TopUp(TopUpRequest request)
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

        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            throw new NotImplementedException();
        }

        public override PaymentGatewayCommand[] GetCommandList()
        {
            throw new NotImplementedException();
        }

        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            throw new NotImplementedException();
        }
    }
}
