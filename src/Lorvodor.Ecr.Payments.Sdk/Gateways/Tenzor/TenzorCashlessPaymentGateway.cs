/*
 * Implements a payment gateway for a stored-value card reader reached over TCP. It can sell
 * against a card, top it up, reverse a transaction, cash the card out and report its balance. Each
 * public operation first reads the presented card's UID, then usually its balance, then sends a
 * value change, a beep request and a final balance read. Every device call opens its own
 * TcpCommunication, sends one XML request and parses one XML reply. Amounts travel to and from the
 * device in hundredths, and a local ok flag passed by ref through the private helpers carries the
 * outcome from step to step. Each operation ends by building a PaymentGatewayTransaction from ok,
 * the UID, the message and any balance read back.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Tenzor
{
    using System;
    using Models;
    using Enums;
    using Lorvodor.Ecr.Payments.Sdk.Gateways.Tenzor.Messaging;
    using Lorvodor.Ecr.Payments.Sdk.Messaging;
    using Lorvodor.Ecr.Payments.Sdk.Gateways.Tenzor.Helpers;
    using Models.Exceptions;


    /// <summary>
    /// Holds no per-call state beyond the two timeout fields, so every operation takes the device
    /// address from the request's DeviceConfiguration.TcpConfiguration.
    /// </summary>
    public class TenzorCashlessPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Prepended, followed by a newline, to every serialized request before it is sent.
        /// </summary>
        private const string XML_DEC = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
        /// <summary>
        /// Stored as CardCompanyName on every transaction record built here.
        /// </summary>
        private const string CARD_COMPANY_NAME = "TenzorCashless";
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.TenzorCashless;
        /// <summary>
        /// Timeout for the beep request only; it is multiplied by 1000 before being passed to
        /// TcpCommunication, so 1 becomes 1000.
        /// </summary>
        private int FAST_TIMEOUT = 1;
        /// <summary>
        /// Timeout for card, balance and value-change requests; 5 is passed on as 5000 for both
        /// TcpCommunication timeout arguments.
        /// </summary>
        private int TIMEOUT = 5;
        /// <summary>
        /// Passes the country code and debug flag straight to the base class; no device is
        /// contacted here.
        /// </summary>
        public TenzorCashlessPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Debits the authorize amount from the presented card after checking that its balance
        /// covers it, and returns the result both as a SaveOrderResult and as a Sale transaction.
        /// Unlike the other operations here, response.Success is the negation of
        /// saveOrderResult.Failed, so a declined debit returns Success false while still carrying
        /// the transaction record.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            AuthorizeResponse response = new AuthorizeResponse();
            // Set before the try so that even a failed response can be matched to its request.
            response.Request = request;
            try
            {
                LogInformation("TenzorCashless.Authorize");

                var conf = request.DeviceConfiguration;
                // Thrown as EcrSdkException and caught by the outer handler, so the response fails
                // with no transaction attached.
                if (conf == null)
                {
                    throw new EcrSdkException("Niti jedan Tenzor uređaj nije pridružen terminalu");
                }
                var terminalID = conf.TerminalId;
                string message = null;
                long? uiD = null;
                decimal? balance = null;
                var pos = request.POS;
                var order = request.Order;
                var saveOrderResult = new SaveOrderResult();
                // AuthorizeAmount is nullable and is read with .Value both inside the device
                // sequence and again when the record is built, so a null amount ends in the outer
                // catch.
                var amount = request.AuthorizeAmount;
                var ecrSequntialNumber = request.EcrSequentialNumber;
                // ok holds the result of the latest device step. It is reset to false before each
                // step whose call might throw, so an exception never leaves an earlier success
                // standing.
                bool ok = false;

                #region Get Card
                try
                {
                    // GetCardNumber sets ok only when the reader replies with error code 0.
                    var cardResponse = GetCardNumber(conf, ref ok);
                    if (ok)
                    {
                        // This UID is used for every later call in this sequence and is written
                        // into CardId and CardExtraInfo.
                        uiD = cardResponse.Response.UID.Value;
                        ok = false;
                        var balanceResponse = GetCardBalance(conf, uiD.Value, ref ok, ref message);
                        if (ok)
                        {
                            // The device balance is in hundredths. A stored 1000 is 10.00, so with
                            // an amount of 12.50 the difference is -2.50 and the sale is refused
                            // without touching the card. An exact match, a difference of 0, is
                            // allowed.
                            if ((balanceResponse.Response.Amount.Value / 100M - amount.Value) < 0)
                            {
                                ok = false;
                                saveOrderResult.Failed = true;
                                // On refusal the pre-sale balance is reported so the caller can
                                // show what the card holds.
                                balance = balanceResponse.Response.Amount.Value / 100M;
                                message = "Nedovoljno sredstava / Insufficient amount!";
                            }
                            else
                            {
                                ok = false;
                                // The amount is converted to hundredths and truncated by the int
                                // cast, so 12.345 is sent as 1234.
                                var authorizeResponse = SendDecreaseBail(conf, uiD.Value, (int)(amount.Value * 100), ref ok, ref message);
                                // Replaces the message set inside SendDecreaseBail with the same
                                // code, const and message text.
                                message = $"Code: {authorizeResponse.Response.ErrorCode}, Const: {authorizeResponse.Response.ErrorConst}, Message: {authorizeResponse.Response.ErrorMessage}";
                                saveOrderResult.PaymentGatewayAuthorizationMessage = ok ? "ODOBRENO" : "ODBIJENO";
                                if (ok)
                                {
                                    saveOrderResult.PaymentGatewayResultCode = (int)Enums.PaymentGatewayResultCode.Success;

                                }
                                else
                                {
                                    saveOrderResult.Failed = true;
                                    saveOrderResult.PaymentGatewayResultCode = (int)Enums.PaymentGatewayResultCode.AuthorizationFailed;
                                }

                                // Sent whether the debit succeeded or not; SendBeepAndLed swallows
                                // its own errors, so it cannot change ok.
                                SendBeepAndLed(conf);

                                if (ok)
                                {
                                    // A separate flag and message are used so that a failed
                                    // re-read can neither undo ok nor replace the debit message;
                                    // balance stays null if the re-read fails.
                                    bool cardBalanceOk = false;
                                    string balanceMessage = "";
                                    var newBalanceResponse = GetCardBalance(conf, uiD.Value, ref cardBalanceOk, ref balanceMessage);
                                    if (cardBalanceOk)
                                    {
                                        balance = newBalanceResponse.Response.Amount.Value / 100M;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A failed balance read puts the reader's error fields into the
                            // message and marks the order failed without attempting a debit.
                            message = $"Code: {balanceResponse.Response.ErrorCode}, Const: {balanceResponse.Response.ErrorConst}, Message: {balanceResponse.Response.ErrorMessage}";
                            saveOrderResult.Failed = true;
                        }
                    }
                    else
                    {
                        // A failed card read marks the order failed, and the reader's error fields
                        // become the message.
                        message = $"Code: {cardResponse.Response.ErrorCode}, Const: {cardResponse.Response.ErrorConst}, Message: {cardResponse.Response.ErrorMessage}";
                        saveOrderResult.Failed = true;
                    }
                }
                catch (Exception ex)
                {
                    // Failed mirrors ok at the moment of the exception. An exception before the
                    // debit succeeds marks the order failed, while one from the balance re-read
                    // after a successful debit leaves it successful. message keeps whatever it
                    // held before the exception.
                    saveOrderResult.Failed = !ok;
                    LogError(ex.Message);
                }
                #endregion

                //Create PaymentGatewayTransaction
                PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction()
                {
                    DateTime = DateTime.Now,
                    Balance = balance,
                    Amount = amount.Value,
                    AuthorizationProvider = PaymentGatewayType.TenzorCashless,
                    CardExtraInfo = "UID=" + uiD,
                    CardId = uiD.HasValue ? uiD.ToString() : "",
                    CardCompanyName = CARD_COMPANY_NAME,
                    TransactionDisclaimer = message,
                    TransactionResultInfo = ok ? "ODOBRENO" : "ODBIJENO",
                    TransactionResult = ok ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.AuthorizationFailed,
                    TransactionType = PaymentGatewayTransactionType.Sale,
                    UserId = request.User?.Id,
                    PaymentMethodId = order.PaymentMethod.Id,
                    SelectedPaymentMethodId = order.PaymentMethod.Id,
                    PosId = pos.Id,
                    AccountingDate = request.AccountingDate,
                    TerminalId = terminalID
                };

                // The sequence number from the request is passed back unchanged.
                response.CurrentEcrSequentialNumber = ecrSequntialNumber;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                response.SaveOrderResult = saveOrderResult;
                // A declined sale still returns the full transaction record, with Success false.
                response.Success = !saveOrderResult.Failed;

            }
            catch (EcrSdkException e)
            {
                // Reached for a missing configuration or for any failure outside the inner device
                // try, such as a null Order, PaymentMethod or POS while the record is built. No
                // transaction is attached.
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            return response;
        }

        /// <summary>
        /// Reverses an earlier transaction on the same card. A top-up goes to CancelTopUp, which
        /// takes the value back off the card; any other type is refunded by adding the original
        /// amount back. response.Success is set true whenever a record is built, and whether the
        /// reversal went through is carried in TransactionResult.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            CancelTransactionResponse response = new CancelTransactionResponse();
            response.Request = request;
            try
            {
                LogInformation("TenzorCashless.CancelTransaction");
                var transaction = request.Transaction;
                var conf = request.DeviceConfiguration;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                if (conf == null)
                {
                    // These checks throw plain Exception; both outer catches handle it the same
                    // way, so the response fails with this text as ErrorMessage.
                    throw new Exception($"Niti jedan Tenzor uređaj nije pridružen terminalu {request.TerminalId}");
                }

                if (transaction == null)
                {
                    throw new Exception($"Transakcija ne postoji");
                }

                PaymentGatewayTransaction pgT = null;

                // Only TopUpAdd is routed to CancelTopUp; every other transaction type, Sale
                // included, is reversed by crediting the card below.
                if (transaction.TransactionType == PaymentGatewayTransactionType.TopUpAdd)
                {
                    pgT = CancelTopUp(transaction, request.POS, request.DeviceConfiguration, request.AccountingDate, request.UserId, request.TerminalId, request.PrintOnOrderman, request.ExtraInfo);
                }
                else
                {
                    string message = null;
                    long? uiD = null;
                    decimal? balance = null;
                    bool ok = false;

                    #region Cancel try
                    try
                    {
                        var cardResponse = GetCardNumber(conf, ref ok);
                        if (ok)
                        {
                            uiD = cardResponse.Response.UID.Value;
                            // ok is still true from the card read here. If GetCardBalance throws,
                            // the inner catch sets it to false.
                            var balanceResponse = GetCardBalance(conf, uiD.Value, ref ok, ref message);
                            if (ok)
                            {
                                // The UID is compared as a string with the stored CardId, which
                                // records built here fill with uiD.ToString(). A different card
                                // throws, and the inner catch turns that into a declined Storno
                                // record with this text as its message.
                                if (uiD.ToString() != transaction.CardId)
                                {
                                    throw new Exception("Storno je moguć samo s istom karticom!");
                                }

                                // Refunds the original amount in hundredths, so 7.50 becomes 750.
                                // No balance check is needed because value is only added.
                                var increaseResponse = SendIncreaseBail(conf, uiD.Value, (int)(transaction.Amount * 100), ref ok, ref message);
                                message = $"Code: {increaseResponse.Response.ErrorCode}, Const: {increaseResponse.Response.ErrorConst}, Message: {increaseResponse.Response.ErrorMessage}";

                                // Sent regardless of the refund outcome; its failures are
                                // swallowed.
                                SendBeepAndLed(conf);

                                if (ok)
                                {
                                    bool cardBalanceOk = false;
                                    string balanceMessage = "";
                                    // The re-read uses its own flag and message, so it cannot
                                    // change the refund outcome; balance stays null if it fails.
                                    var newBalanceResponse = GetCardBalance(conf, uiD.Value, ref cardBalanceOk, ref balanceMessage);

                                    if (cardBalanceOk)
                                    {
                                        balance = newBalanceResponse.Response.Amount.Value / 100M;
                                    }
                                }
                            }
                            else
                            {
                                message = $"Code: {balanceResponse.Response.ErrorCode}, Const: {balanceResponse.Response.ErrorConst}, Message: {balanceResponse.Response.ErrorMessage}";
                            }
                        }
                        else
                        {
                            message = $"Code: {cardResponse.Response.ErrorCode}, Const: {cardResponse.Response.ErrorConst}, Message: {cardResponse.Response.ErrorMessage}";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every exception in the device sequence, including the card mismatch,
                        // becomes a declined record rather than a failed response.
                        ok = false;
                        message = ex.Message;
                        LogError("Error: " + ex);
                    }
                    #endregion

                    // Recorded as Storno with the original positive amount; unlike CancelTopUp, no
                    // LinkedTransaction is set on this record.
                    pgT = new PaymentGatewayTransaction()
                    {
                        DateTime = DateTime.Now,
                        Amount = transaction.Amount,
                        Balance = balance,
                        AuthorizationProvider = PaymentGatewayType.TenzorCashless,
                        CardExtraInfo = "UID=" + uiD,
                        CardId = uiD.HasValue ? uiD.ToString() : "",
                        CardCompanyName = CARD_COMPANY_NAME,
                        TransactionDisclaimer = message,
                        TransactionResultInfo = ok ? "ODOBRENO" : "ODBIJENO",
                        TransactionResult = ok ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.AuthorizationFailed,
                        TransactionType = PaymentGatewayTransactionType.Storno,
                        UserId = request.UserId,
                        PosId = request.POS.Id,
                        AccountingDate = request.AccountingDate,
                        TerminalId = request.TerminalId
                    };
                }

                response.PaymentGatewayTransaction = pgT;
                response.CurrentEcrSequentialNumber = ecrSequentialNumber;
                // Set true even when the reversal was declined, because a record was built.
                response.Success = true;
            }
            catch (EcrSdkException e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }

            return response;
        }

        /// <summary>
        /// Credits request.Amount to the presented card and records a TopUpAdd transaction. No
        /// balance check comes first because value is only added.
        /// </summary>
        public override TopUpResponse TopUp(TopUpRequest request)
        {
            TopUpResponse response = new TopUpResponse();
            response.Request = request;
            try
            {
                LogInformation("TenzorCashless.TopUp");

                var conf = request.DeviceConfiguration;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                if (conf == null)
                {
                    // Thrown as EcrSdkException to the outer catch, so no record is built.
                    throw new EcrSdkException($"Niti jedan Tenzor uređaj nije pridružen terminalu!");
                }
                string message = null;
                long? uiD = null;
                decimal? balance = null;
                bool ok = false;

                #region TopUp try
                try
                {
                    var cardResponse = GetCardNumber(conf, ref ok);
                    if (ok)
                    {
                        uiD = cardResponse.Response.UID.Value;
                        // Reset so that an exception from the credit call leaves ok false.
                        ok = false;
                        // request.Amount goes out in hundredths, truncated by the int cast, so
                        // 20.00 is sent as 2000.
                        var increaseResponse = SendIncreaseBail(conf, uiD.Value, (int)(request.Amount * 100), ref ok, ref message);
                        message = $"Code: {increaseResponse.Response.ErrorCode}, Const: {increaseResponse.Response.ErrorConst}, Message: {increaseResponse.Response.ErrorMessage}";
                        // Sent after the credit whatever its outcome; its errors are swallowed.
                        SendBeepAndLed(conf);
                        if (ok)
                        {
                            bool cardBalanceOk = false;
                            // Here the balance read shares message with the credit step but does
                            // not touch ok, which keeps the credit result.
                            var balanceResponse = GetCardBalance(conf, uiD.Value, ref cardBalanceOk, ref message);
                            if (cardBalanceOk)
                            {
                                balance = balanceResponse.Response.Amount.Value / 100M;
                            }
                        }
                    }
                    else
                    {
                        message = $"Code: {cardResponse.Response.ErrorCode}, Const: {cardResponse.Response.ErrorConst}, Message: {cardResponse.Response.ErrorMessage}";
                    }
                }
                catch (Exception ex)
                {
                    // ok is not reset here. If the credit already succeeded and only the balance
                    // re-read throws, the top-up is still recorded as approved, and the exception
                    // text is then replaced below.
                    message = ex.Message;
                    LogError("Error: " + ex);
                }
                #endregion
                // On success the disclaimer becomes just the approval text; on failure it keeps
                // the reader's error text or the exception message.
                if (ok)
                {
                    message = "ODOBRENO";
                }
                PaymentGatewayTransaction pgT = new PaymentGatewayTransaction()
                {
                    DateTime = DateTime.Now,
                    Amount = request.Amount,
                    Balance = balance,
                    AuthorizationProvider = PaymentGatewayType.TenzorCashless,
                    CardExtraInfo = "UID=" + uiD,
                    CardId = uiD.HasValue ? uiD.ToString() : "",
                    CardCompanyName = CARD_COMPANY_NAME,
                    TransactionDisclaimer =  message,
                    TransactionResultInfo = ok ? "ODOBRENO" : "ODBIJENO",
                    TransactionResult = ok ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.AuthorizationFailed,
                    TransactionType = PaymentGatewayTransactionType.TopUpAdd,
                    UserId = request.UserId,
                    PosId = request.POS.Id,
                    AccountingDate = request.AccountingDate,
                    TerminalId = conf.TerminalId
                };

                // Success is true whenever the record is built; the credit outcome is in
                // TransactionResult.
                response.PaymentGatewayTransaction = pgT;
                response.CurrentEcrSequentialNumber = ecrSequentialNumber;
                response.Success = true;
            }
            catch (EcrSdkException e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            return response;
        }

        /// <summary>
        /// Empties the card by reading its whole balance and debiting all of it, then records a
        /// Cashout transaction whose Amount is the negated balance. For example, a stored 2575
        /// gives an amount of 25.75, a debit of 2575 and an Amount of -25.75.
        /// </summary>
        public override CashoutResponse Cashout(CashoutRequest request)
        {
            CashoutResponse response = new CashoutResponse();
            response.Request = request;
            try
            {
                LogInformation("TenzorCashless.Cashout");

                // With a null configuration the first device call throws inside the inner try, and
                // the later conf.DeviceId read throws again to the outer catch, so the response
                // fails.
                var conf = request.DeviceConfiguration;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                bool ok = false;
                string message = null;
                long? uiD = null;
                // amount keeps the balance that was read even if the debit later fails, so a
                // declined cashout still records the negated balance as Amount.
                decimal amount = 0;
                decimal? balance = null;
                #region Get Card
                try
                {
                    var cardResponse = GetCardNumber(conf, ref ok);
                    if (ok)
                    {
                        uiD = cardResponse.Response.UID.Value;
                        ok = false;
                        var balanceResponse = GetCardBalance(conf, uiD.Value, ref ok, ref message);
                        if (ok)
                        {
                            amount = balanceResponse.Response.Amount.Value / 100M;
                            // A zero or negative balance ends the cashout with no debit and a
                            // declined result.
                            if (amount <= 0)
                            {
                                ok = false;
                                message = "Nedovoljno sredstava / Insufficient amount!";
                            }
                            else
                            {
                                ok = false;
                                // amount * 100 turns the balance read above back into the device
                                // value, so all of it is debited.
                                var authorizeResponse = SendDecreaseBail(conf, uiD.Value, (int)(amount * 100), ref ok, ref message);
                                message = $"Code: {authorizeResponse.Response.ErrorCode}, Const: {authorizeResponse.Response.ErrorConst}, Message: {authorizeResponse.Response.ErrorMessage}";

                                // Sent after the debit attempt whatever its outcome.
                                SendBeepAndLed(conf);

                                if (ok)
                                {
                                    bool cardBalanceOk = false;
                                    string balanceMessage = "";
                                    var newBalanceResponse = GetCardBalance(conf, uiD.Value, ref cardBalanceOk, ref balanceMessage);
                                    if (cardBalanceOk)
                                    {
                                        balance = newBalanceResponse.Response.Amount.Value / 100M;
                                    }
                                }
                            }
                        }
                        else
                        {
                            message = $"Code: {balanceResponse.Response.ErrorCode}, Const: {balanceResponse.Response.ErrorConst}, Message: {balanceResponse.Response.ErrorMessage}";
                        }
                    }
                    else
                    {
                        message = $"Code: {cardResponse.Response.ErrorCode}, Const: {cardResponse.Response.ErrorConst}, Message: {cardResponse.Response.ErrorMessage}";
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text, stack trace included, goes only to the log. The
                    // record's disclaimer is the approval or decline text, not message. ok is not
                    // reset, so a throw from the re-read after a successful debit still counts as
                    // approved.
                    message = ex.ToString();
                    LogError("Error: " + message);
                }
                #endregion

                // The amount is negated because value leaves the card.
                PaymentGatewayTransaction pgT = new PaymentGatewayTransaction()
                {
                    Amount = amount * -1,
                    Balance = balance,
                    CardCompanyName = CARD_COMPANY_NAME,
                    CardExtraInfo = "UID=" + uiD,
                    CardId = uiD.HasValue ? uiD.ToString() : string.Empty,
                    AuthorizationProvider = PaymentGatewayType.TenzorCashless,
                    TransactionResult = ok ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.AuthorizationFailed,
                    TransactionDisclaimer = ok ? "ODOBRENO" : "ODBIJENO",
                    TransactionType = PaymentGatewayTransactionType.Cashout,
                    AccountingDate = request.AccountingDate,
                    PaymentGatewayDeviceId = conf.DeviceId,
                    UserId = request.UserId,
                    TerminalId = conf.TerminalId,
                    PosId = request.POS.Id
                };

                // Success is true whenever the record is built; the debit outcome is in
                // TransactionResult.
                response.PaymentGatewayTransaction = pgT;
                response.CurrentEcrSequentialNumber = ecrSequentialNumber;
                response.Success = true;
            }
            catch (EcrSdkException e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            return response;
        }

        /// <summary>
        /// Reads the card's UID and balance without changing the card, and returns a Balance
        /// transaction. The beep is sent only when the balance read succeeds.
        /// </summary>
        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            CardStatusResponse response = new CardStatusResponse();
            response.Request = request;
            try
            {
                LogInformation("TenzorCashless.CardStatus");
                var conf = request.DeviceConfiguration;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                bool ok = false;
                string message = null;
                long? uiD = null;
                decimal? balance = null;
                #region Card Status
                try
                {
                    var cardResponse = GetCardNumber(conf, ref ok);
                    if (ok)
                    {
                        uiD = cardResponse.Response.UID.Value;
                        // ok comes in true from the card read and is overwritten by the balance
                        // result.
                        var balanceResponse = GetCardBalance(conf, uiD.Value, ref ok, ref message);
                        // The reply's code, const and message text is kept even on success, so it
                        // also ends up in the record's disclaimer.
                        message = $"Code: {balanceResponse.Response.ErrorCode}, Const: {balanceResponse.Response.ErrorConst}, Message: {balanceResponse.Response.ErrorMessage}";
                        if (ok)
                        {
                            balance = balanceResponse.Response.Amount.Value / 100M;
                            SendBeepAndLed(conf);
                        }
                    }
                    else
                    {
                        message = $"Code: {cardResponse.Response.ErrorCode}, Const: {cardResponse.Response.ErrorConst}, Message: {cardResponse.Response.ErrorMessage}";
                    }

                }
                catch (Exception ex)
                {
                    // ok is false here unless the exception came after a successful balance read,
                    // for example from the beep setup.
                    message = ex.Message;
                    LogError("Error: " + ex);
                }
                #endregion
                PaymentGatewayTransaction pgT = new PaymentGatewayTransaction()
                {
                    TransactionDisclaimer = message,
                    CardCompanyName = CARD_COMPANY_NAME,
                    CardExtraInfo = "UID=" + uiD,
                    CardId = uiD.HasValue ? uiD.ToString() : string.Empty,
                    UserId = request.UserId,
                    PosId = request.POS.Id,
                    TerminalId = conf.TerminalId,
                    PaymentGatewayDeviceId = conf.DeviceId,
                    TransactionType = PaymentGatewayTransactionType.Balance,
                    AuthorizationProvider = PaymentGatewayType.TenzorCashless,
                    AccountingDate = request.AccountingDate
                };
                // The balance is attached only on success. On failure the disclaimer is set again
                // to the same message assigned above.
                if (ok)
                {
                    pgT.TransactionResultInfo = "ODOBRENO";
                    pgT.TransactionResult = PaymentGatewayResultCode.Success;
                    pgT.Balance = balance;
                }
                else
                {
                    pgT.TransactionResultInfo = "ODBIJENO";
                    pgT.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    pgT.TransactionDisclaimer = message;
                }

                response.PaymentGatewayTransaction = pgT;
                response.CurrentEcrSequentialNumber = ecrSequentialNumber;
                // Success is true whenever the record is built; whether the card could be read is
                // in TransactionResult.
                response.Success = true;

            }
            catch (EcrSdkException e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }

            return response;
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

        #region Private methods

        /// <summary>
        /// Takes a top-up's value back off the same card, refusing when the current balance is
        /// lower than the topped-up amount. It returns a TopUpStorno record linked to the original
        /// through its TransactionGuid, with the amount negated, so a 20.00 top-up is recorded as
        /// -20.00.
        /// </summary>
        private PaymentGatewayTransaction CancelTopUp(PaymentGatewayTransaction transaction, POS pos, PaymentGatewayDeviceConfiguration configuration, DateTime accountingDate, int UserId, int? terminalId = null, bool printOnOrderman = false, PaymentGatewayExtraInfo extraInfo = null)
        {
            LogInformation("TenzorCashless.CancelTopUp");

            var conf = configuration;
            if (conf == null)
            {
                // terminalId is used only in this message; the record built below takes no
                // terminal.
                throw new EcrSdkException($"Niti jedan Tenzor uređaj nije pridružen terminalu {terminalId}");
            }
            var ok = false;
            string message = null;
            long? uiD = null;
            #region Cancel try
            try
            {
                var cardResponse = GetCardNumber(conf, ref ok);
                if (ok)
                {
                    uiD = cardResponse.Response.UID.Value;
                    // ok is true from the card read, and the balance result now overwrites it.
                    var balanceResponse = GetCardBalance(conf, uiD.Value, ref ok, ref message);
                    if (ok)
                    {
                        // Same string comparison of UID and stored CardId as in CancelTransaction.
                        // A mismatch throws and is recorded as declined.
                        if (uiD.ToString() != transaction.CardId)
                        {
                            throw new Exception("Storno je moguć samo s istom karticom!");
                        }

                        // With a stored 1500 (15.00) and a top-up of 20.00, the difference is
                        // -5.00, so the reversal is declined and nothing is debited.
                        if ((balanceResponse.Response.Amount.Value / 100M - transaction.Amount) < 0)
                        {
                            ok = false;
                            message = "Nedovoljno sredstava / Insufficient amount!";
                        }
                        else
                        {
                            // ok enters this call as true from the balance read. SendDecreaseBail
                            // overwrites it, and if the call throws, the catch below sets it to
                            // false.
                            var authorizeResponse = SendDecreaseBail(conf, uiD.Value, (int)(transaction.Amount * 100), ref ok, ref message);
                            message = $"Code: {authorizeResponse.Response.ErrorCode}, Const: {authorizeResponse.Response.ErrorConst}, Message: {authorizeResponse.Response.ErrorMessage}";

                            // Sent after the debit attempt whatever its outcome.
                            SendBeepAndLed(conf);

                            if (ok)
                            {
                                bool cardBalanceOk = false;
                                string balanceMessage = "";
                                var newBalanceResponse = GetCardBalance(conf, uiD.Value, ref cardBalanceOk, ref balanceMessage);

                                if (cardBalanceOk)
                                {
                                    var balance = newBalanceResponse.Response.Amount.Value / 100M;
                                }
                            }
                        }
                    }
                    else
                    {
                        message = $"Code: {balanceResponse.Response.ErrorCode}, Const: {balanceResponse.Response.ErrorConst}, Message: {balanceResponse.Response.ErrorMessage}";
                    }
                }
                else
                {
                    message = $"Code: {cardResponse.Response.ErrorCode}, Const: {cardResponse.Response.ErrorConst}, Message: {cardResponse.Response.ErrorMessage}";
                }
            }
            catch (Exception ex)
            {
                // Any failure in the sequence becomes a declined TopUpStorno record; the full
                // exception text becomes the disclaimer.
                ok = false;
                message = ex.ToString();
                LogError("Error: " + message);
            }
            #endregion

            // No Balance is set on this record, so CancelTransaction returns a top-up reversal
            // without the card's new balance.
            PaymentGatewayTransaction pgT = new PaymentGatewayTransaction()
            {
                DateTime = DateTime.Now,
                Amount = transaction.Amount * -1,
                AuthorizationProvider = PaymentGatewayType.TenzorCashless,
                CardExtraInfo = "UID=" + uiD,
                CardId = uiD.HasValue ? uiD.ToString() : "",
                CardCompanyName = CARD_COMPANY_NAME,
                SelectedPaymentMethodId = transaction.SelectedPaymentMethodId,
                LinkedTransaction = transaction.TransactionGuid,
                TransactionDisclaimer = message,
                TransactionResultInfo = ok ? "ODOBRENO" : "ODBIJENO",
                TransactionResult = ok ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.AuthorizationFailed,
                TransactionType = PaymentGatewayTransactionType.TopUpStorno,
                UserId = UserId,
                PosId = pos.Id,
                AccountingDate = accountingDate,
            };

            return pgT;
        }

        /// <summary>
        /// Asks the reader for the UID of the card currently presented. success is true only when
        /// the reply's ErrorCode is 0. The parsed reply is returned either way so callers can read
        /// its error fields. Connection or parse failures propagate to the caller.
        /// </summary>
        private GatWriterResponse GetCardNumber(PaymentGatewayDeviceConfiguration configuration, ref bool success)
        {
            var gwr = new GatWriterRequest();
            gwr.Request = new Request()
            {
                Id = "getcardnumber",
                MID = "MIF"
            };
            // Every helper builds its request string the same way: the GatWriterRequest serialized
            // by XMLHelper, passed through RemoveXmlNullValues, and placed after the XML
            // declaration and a newline.
            var requestString = XML_DEC + "\n" + XMLHelper.RemoveXmlNullValues(XMLHelper.XmlSerialize(gwr, true));
            LogInformation("Request: " + requestString);
            // A new connection is opened for each request and disposed by the using block once the
            // reply is read; both timeout arguments receive TIMEOUT * 1000.
            using (var client = new TcpCommunication(configuration.TcpConfiguration.IpAddress, configuration.TcpConfiguration.IpPort.Value, TIMEOUT * 1000, TIMEOUT * 1000, Logger))
            {
                var responseString = client.SendRequest(requestString);
                LogInformation("Response: " + responseString);
                var response = XMLHelper.XmlDeserialize<GatWriterResponse>(responseString);
                // Only ErrorCode 0 counts as success; any other code leaves callers with success
                // false and the reply's error fields.
                success = response.Response.ErrorCode == 0;
                return response;
            }
        }

        /// <summary>
        /// Asks the reader to add amount, in hundredths, to the card with the given UID. It sets
        /// success from ErrorCode 0 and message from the reply's code, const and message fields.
        /// </summary>
        private GatWriterResponse SendIncreaseBail(PaymentGatewayDeviceConfiguration configuration, long cardUid, int amount, ref bool success, ref string message)
        {
            var gwr = new GatWriterRequest();
            gwr.Request = new Request()
            {
                Id = "increasebail",
                MID = "MIF",
                UID = cardUid,
                Amount = amount
            };
            var requestString = XML_DEC + "\n" + XMLHelper.RemoveXmlNullValues(XMLHelper.XmlSerialize(gwr, true));
            LogInformation("Request: " + requestString);
            using (var client = new TcpCommunication(configuration.TcpConfiguration.IpAddress, configuration.TcpConfiguration.IpPort.Value, TIMEOUT * 1000, TIMEOUT * 1000, Logger))
            {
                var responseString = client.SendRequest(requestString);
                var response = XMLHelper.XmlDeserialize<GatWriterResponse>(responseString);
                // The reply is logged only after it parses, so an unparsable reply throws without
                // reaching this log line.
                LogInformation("Response: " + responseString);
                message = $"Code: {response.Response.ErrorCode}, Const: {response.Response.ErrorConst}, Message: {response.Response.ErrorMessage}";
                success = response.Response.ErrorCode == 0;
                return response;
            }
        }

        /// <summary>
        /// Asks the reader to subtract amount, in hundredths, from the card with the given UID. It
        /// does no balance check itself; Authorize and CancelTopUp compare the balance first, and
        /// Cashout debits exactly the balance it read.
        /// </summary>
        private GatWriterResponse SendDecreaseBail(PaymentGatewayDeviceConfiguration configuration, long cardUid, int amount, ref bool success, ref string message)
        {
            var gwr = new GatWriterRequest();
            gwr.Request = new Request()
            {
                Id = "decreasebail",
                MID = "MIF",
                UID = cardUid,
                Amount = amount
            };
            var requestString = XML_DEC + "\n" + XMLHelper.RemoveXmlNullValues(XMLHelper.XmlSerialize(gwr, true));
            LogInformation("Request: " + requestString);
            using (var client = new TcpCommunication(configuration.TcpConfiguration.IpAddress, configuration.TcpConfiguration.IpPort.Value, TIMEOUT * 1000, TIMEOUT * 1000, Logger))
            {
                var responseString = client.SendRequest(requestString);
                var response = XMLHelper.XmlDeserialize<GatWriterResponse>(responseString);
                // As in SendIncreaseBail, an unparsable reply throws before it is logged.
                LogInformation("Response: " + responseString);
                message = $"Code: {response.Response.ErrorCode}, Const: {response.Response.ErrorConst}, Message: {response.Response.ErrorMessage}";
                success = response.Response.ErrorCode == 0;
                return response;
            }
        }

        /// <summary>
        /// Sends a beep request with Ms 100 and LED "1" as feedback after a card operation. The
        /// reply is logged but not parsed.
        /// </summary>
        private void SendBeepAndLed(PaymentGatewayDeviceConfiguration configuration)
        {
            try
            {
                var gwr = new GatWriterRequest();
                gwr.Request = new Request()
                {
                    Id = "beep",
                    Ms = 100,
                    LED = "1"
                };
                var requestString = XML_DEC + "\n" + XMLHelper.RemoveXmlNullValues(XMLHelper.XmlSerialize(gwr, true));
                LogInformation("Request: " + requestString);
                // Uses the short FAST_TIMEOUT for both timeout arguments, 1000 instead of 5000, so
                // an unresponsive reader delays the operation less.
                using (var client = new TcpCommunication(configuration.TcpConfiguration.IpAddress, configuration.TcpConfiguration.IpPort.Value, FAST_TIMEOUT * 1000, FAST_TIMEOUT * 1000, Logger))
                {
                    var responseString = client.SendRequest(requestString);
                    LogInformation("Response: " + responseString);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout, is logged at information level and swallowed,
                // so the feedback step never changes an operation's outcome.
                LogInformation("SendAndBeep error : " + ex);
            }
        }

        /// <summary>
        /// Reads the stored value for the given UID. Response.Amount is in hundredths, and callers
        /// divide it by 100M, so 2575 becomes 25.75. success is true only for ErrorCode 0.
        /// </summary>
        private GatWriterResponse GetCardBalance(PaymentGatewayDeviceConfiguration configuration, long cardUid, ref bool success, ref string message)
        {
            var gwr = new GatWriterRequest();
            gwr.Request = new Request()
            {
                Id = "getbail",
                MID = "MIF",
                UID = cardUid
            };
            var requestString = XML_DEC + "\n" + XMLHelper.RemoveXmlNullValues(XMLHelper.XmlSerialize(gwr, true));
            LogInformation("Request: " + requestString);
            using (var client = new TcpCommunication(configuration.TcpConfiguration.IpAddress, configuration.TcpConfiguration.IpPort.Value, TIMEOUT * 1000, TIMEOUT * 1000, Logger))
            {
                var responseString = client.SendRequest(requestString);
                var response = XMLHelper.XmlDeserialize<GatWriterResponse>(responseString);
                // The reply is logged after parsing, so a reply that fails to parse is not logged
                // here.
                LogInformation("Response: " + responseString);
                success = response.Response.ErrorCode == 0;
                return response;
            }
        }
        #endregion
    }
}
