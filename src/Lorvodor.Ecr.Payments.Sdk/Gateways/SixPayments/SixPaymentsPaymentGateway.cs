/*
 * Runs card-terminal operations (sale, reversal, initialization and day close) through a
 * tk_eft.Driver object. Every operation follows the same order: create a driver with
 * InitializeDriver, Connect, set DeviceId, Open, then run the operation itself. Each step runs
 * only if the one before returned 0, so result holds the first nonzero code. The sale, reversal
 * and day-close paths then turn the driver's state into a PaymentGatewayTransaction through
 * GetPaymentGatewayTransaction. Currency and language live in instance fields:
 * SetCurrencyAndLanguage writes them and InitializeDriver reads them. Driver failures are reported
 * inside the response while Success stays true; only a thrown exception sets Success to false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using PaymentGatewayResultCode = Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayResultCode;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments
{
    public class SixPaymentsPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Names of POS custom configuration entries that SetCurrencyAndLanguage looks up by exact,
        /// case-sensitive match.
        /// </summary>
        private const string SixPaymentsServiceCurrencyCode = "SixPayments.CurrencyCode";
        private const string SixPaymentsServiceLanguageCode = "SixPayments.LanguageCode";

        public override PaymentGatewayType PaymentGatewayType => Enums.PaymentGatewayType.SIX;

        /// <summary>
        /// Mutable per-instance settings that InitializeDriver copies into every new driver; they
        /// keep these starting values only until the first SetCurrencyAndLanguage call. Initialize
        /// and CloseDay never call it, so they reuse whatever an earlier Authorize or
        /// CancelTransaction left here.
        /// </summary>
        private string CURRENCY_CODE = "HRK";
        private string LANGUAGE_CODE = "hr";

        /// <summary>
        /// The country code and debug flag go to the base class; CountryCode is read back later to
        /// find the default currency.
        /// </summary>
        public SixPaymentsPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Runs a debit sale with an optional DCC second pass and commits it. Terminal errors set
        /// SaveOrderResult.Failed and still return Success true with a transaction record.
        /// Exceptions, such as a missing device configuration, return Success false.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var response = new AuthorizeResponse
            {
                Request = request
            };

            try
            {
                LogInformation("SixPayments.Authorize");

                var pos = request.POS;
                var order = request.Order;
                // Failed is set only when a driver step returns nonzero; Success below stays true
                // in that case.
                var saveOrderResult = new SaveOrderResult();
                var authorizeAmount = request.AuthorizeAmount;
                var posCustomConfigurations = request.PosCustomConfigurations;
                var useLocalCurrency = request.DccUseLocalCurrency;
                var ecrSequence = request.EcrSequentialNumber;
            
                // Read from the POS custom configuration; when true, the first transaction is sent
                // with DccMode 1 and the mode the driver returns picks the second pass.
                var isDcc = posCustomConfigurations.GetBoolValue("SixPayments.DCC", true);

                var deviceConfiguration = request.DeviceConfiguration;

                // Thrown before any driver exists, so the general catch returns Success false with
                // this message and nothing needs disposing.
                if (deviceConfiguration == null)
                    throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");
            
                var terminalId = deviceConfiguration.TerminalId;

                var dccAccepted = false;
                
                // Must run before InitializeDriver, which copies the fields set here into the new
                // driver.
                SetCurrencyAndLanguage(posCustomConfigurations);
                
                LogInformation($"Using SixPaymentsDCC={isDcc}");

                // Amount in hundredths for the driver: 25.50 becomes 2550, and the int cast drops
                // anything finer, so 25.509 also becomes 2550.
                int amount = (int) (authorizeAmount.Value * 100);

                var driver = InitializeDriver();
                
                // Printer width follows the order's receipt target: 32 when OrdermanPrintReceipt
                // is set, 40 otherwise. With no order the driver keeps its own default width.
                if (order != null)
                {
                    if (order.OrdermanPrintReceipt)
                        driver.PrinterWidth = 32;
                    else
                        driver.PrinterWidth = 40;
                }

                // Each driver step is treated as successful only when it returns 0; result carries
                // the first nonzero code forward into GetPaymentGatewayTransaction.
                var result = driver.Connect();

                if (result != 0)
                {
                    LogInformation($"SixError: {result} \"{driver.ExceptionMessage}\"");

                    saveOrderResult.Failed = true;
                }
                else
                {
                    // DeviceId is set between Connect and Open. Here it comes from the device
                    // configuration with no fallback, unlike the other operations, which default
                    // to "1".
                    driver.DeviceId = terminalId.ToString();

                    result = driver.Open();

                    if (result != 0)
                    {
                        LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");

                        saveOrderResult.Failed = true;
                    }
                    else
                    {
                        // Mode 1 is sent only when DCC is enabled. The driver changes DccMode
                        // during Transaction, which is why the mode is logged again after the
                        // call.
                        if (isDcc)
                        {
                            driver.DccMode = 1;

                            LogInformation($"{$"DccMode={GetConstantName(driver.DccMode, "EFT_DCC")}"}");
                        }
                        
                        // First pass: without DCC this is the whole sale. With DCC, the mode the
                        // driver returns decides whether a second pass with the same amount
                        // follows.
                        result = driver.Transaction("debit", amount, 0);
                        
                        LogInformation($"{$"DccMode={GetConstantName(driver.DccMode, "EFT_DCC")}"}");

                        if (result != 0)
                        {
                            LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");

                            saveOrderResult.Failed = true;
                        }
                        else
                        {
                            if (isDcc)
                            {
                                // Mode 2 is logged as DCC available. A second debit then follows
                                // with mode 4 when the request asks for local currency, or with
                                // mode 3 otherwise; only mode 3 marks the record as a DccPayment.
                                if (driver.DccMode == 2)
                                {
                                    LogInformation($"DCC is available");

                                    if (useLocalCurrency)
                                    {
                                        LogInformation($"{$"DCC_USE_LOCAL_CURRENCY={useLocalCurrency}"}");

                                        driver.DccMode = 4;
                                        
                                        LogInformation($"{$"DccMode={GetConstantName(driver.DccMode, "EFT_DCC")}"}");
                                        
                                        result = driver.Transaction("debit", amount, 0);
                                    }
                                    else
                                    {
                                        driver.DccMode = 3;
                                        
                                        LogInformation($"{$"DccMode={GetConstantName(driver.DccMode, "EFT_DCC")}"}");

                                        dccAccepted = true;
                                        
                                        result = driver.Transaction("debit", amount, 0);
                                        
                                        LogInformation($"{$"DccMode={GetConstantName(driver.DccMode, "EFT_DCC")}"}");
                                    }
                                }
                                else if (driver.DccMode == 0)
                                {
                                    // Mode 0 is logged as DCC not available, and the sale is
                                    // repeated as a plain debit of the same amount. Any mode other
                                    // than 2 or 0 skips the second pass; result is still 0 from
                                    // the first one, so the commit below runs on it.
                                    LogInformation($"DCC not available");

                                    LogInformation($"{$"DccMode={GetConstantName(driver.DccMode, "EFT_DCC")}"}");

                                    result = driver.Transaction("debit", amount, 0);
                                }

                                // Checks whichever second pass ran; when none ran, result is
                                // already 0 and nothing is logged.
                                if (result != 0)
                                {
                                    LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");

                                    saveOrderResult.Failed = true;
                                }
                            }
                            
                            // Commit is reached on both the DCC and non-DCC paths, but only when
                            // every earlier step returned 0.
                            if (result == 0)
                            {
                                result = driver.Commit(true);

                                if (result != 0)
                                {
                                    LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");

                                    saveOrderResult.Failed = true;
                                }
                            }
                        }
                    }
                }

                // Built even when Connect or Open failed, so a failed attempt still yields a
                // record whose TransactionResult is mapped from the failing code.
                var transaction = GetPaymentGatewayTransaction(driver, result);

                transaction.AccountingDate = request.AccountingDate;

                transaction.UserId = request.User?.Id;
                // dccAccepted becomes true only after the mode 3 pass, so local-currency and
                // non-DCC sales are both recorded as Debit.
                transaction.TransactionType = dccAccepted
                    ? PaymentGatewayTransactionType.DccPayment
                    : PaymentGatewayTransactionType.Debit;
                transaction.PosId = pos.Id;
                transaction.TerminalId = terminalId;
                if (order != null)
                    transaction.PaymentMethodId = order.PaymentMethod.Id;
                transaction.Amount = authorizeAmount.Value;
                // A signature is required when the driver sets its signature flag or asks for two
                // receipt copies.
                transaction.RequiresSignature =
                    driver.ReceiptSignatureFlag != 0 ||
                    driver.ReceiptCopyCount == 2;

                // ErrorMessage is filled whatever the outcome, in the form "message (code)".
                saveOrderResult.ErrorMessage = $"{driver.ExceptionMessage} ({driver.ExceptionCode})";
                // Stores the numeric value of the mapped enum; for example, code 604 stores the
                // value of CanceledByUser.
                saveOrderResult.PaymentGatewayResultCode = (int) transaction.TransactionResult;

                if (driver.ExceptionCode != 0)
                    LogError($"Code: {driver.ExceptionCode}\r\n" +
                             $"\tExceptionMessage: {driver.ExceptionMessage}\r\n" +
                             $"\tNativeMessage: {driver.NativeMessage}\r\n" +
                             $"\tTransactionGuid: {transaction.TransactionGuid}");

                // The same Disconnect-then-Dispose pair also closes CancelTransaction and CloseDay
                // before their responses are filled.
                driver.Disconnect();
                driver.Dispose();

                response.CurrentEcrSequentialNumber = ecrSequence;
                response.PaymentGatewayTransaction = transaction;
                response.SaveOrderResult = saveOrderResult;
                // Success means the method finished without an exception, not that the payment was
                // approved.
                response.Success = true;
            }
            catch (EcrSdkException e)
            {
                // Both handlers behave the same: they return Success false with the exception
                // message and leave PaymentGatewayTransaction and SaveOrderResult unset.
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
        /// Reverses an earlier transaction. The driver is given the original reference and
        /// terminal, runs a reversal of the original amount and commits it. It returns a Storno
        /// record linked to the original by its TransactionGuid.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse
            {
                Request = request
            };

            try
            {
                LogInformation("SixPayments.CancelPreviousTransaction");

                // Called before InitializeDriver so the reversal driver gets the configured
                // currency and language.
                SetCurrencyAndLanguage(request.PosCustomConfigurations);

                var paymentTransaction = request.Transaction;
                var printOnOrderman = request.PrintOnOrderman;
                var ecrSequence = request.EcrSequentialNumber;
                var terminalPos = request.POS;
                var userId = request.UserId;
                var terminalId = request.TerminalId;
                // Original amount in hundredths, so 12.30 becomes 1230. The reversal sends this
                // positive value, while the record below stores the amount negated.
                var amount = (int) (paymentTransaction.Amount * 100.00M);
                
                var driver = InitializeDriver();

                if (printOnOrderman)
                    driver.PrinterWidth = 32;
                else
                    driver.PrinterWidth = 40;

                var result = driver.Connect();

                if (result != 0)
                {
                    LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");
                }
                else
                {
                    // The original TransactionId goes into RefNumber before the reversal runs;
                    // GetPaymentGatewayTransaction later reads RefNumber back as the record's
                    // TransactionId.
                    driver.RefNumber = paymentTransaction.TransactionId;

                    // The terminal comes from the original transaction, falling back to "1". The
                    // record below stores the request's TerminalId instead.
                    if (paymentTransaction.TerminalId != null)
                        driver.DeviceId = paymentTransaction.TerminalId.Value.ToString();
                    else
                        driver.DeviceId = "1";

                    result = driver.Open();

                    if (result != 0)
                    {
                        LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");
                    }
                    else
                    {
                        result = driver.Transaction("reversal", amount, 0);

                        if (result != 0)
                            LogError(
                                $"SixError: {result} \"{driver.ExceptionMessage}\" TransactionGuid: {paymentTransaction.TransactionGuid}");
                        else
                        {
                            result = driver.Commit(true);

                            if (result != 0)
                                LogError(
                                    $"SixError: {result} \"{driver.ExceptionMessage}\" TransactionGuid: {paymentTransaction.TransactionGuid}");
                        }
                    }
                }

                // Some fields read from the driver are then overridden; TransactionSequence, for
                // example, takes the original TransactionId instead of the driver's sequence
                // number.
                var transaction = GetPaymentGatewayTransaction(driver, result);

                transaction.TransactionType = PaymentGatewayTransactionType.Storno;
                transaction.UserId = userId;
                transaction.PosId = terminalPos.Id;
                transaction.TerminalId = terminalId;
                transaction.LinkedTransaction = paymentTransaction.TransactionGuid;
                // Negated, so a 12.30 sale is stored as -12.30 in its Storno record.
                transaction.Amount = paymentTransaction.Amount * -1;
                transaction.TransactionSequence = paymentTransaction.TransactionId;

                if (driver.ExceptionCode != 0)
                    LogError(
                        $"Code: {driver.ExceptionCode}\r\n\tExceptionMessage: {driver.ExceptionMessage}\r\n\tNativeMessage: {driver.NativeMessage}\r\n\tTransactionGuid: {transaction.TransactionGuid}");
                else
                    LogInformation($"TransactionGuid: {transaction.TransactionGuid}\r\n{transaction.SlipText}");

                driver.Disconnect();
                driver.Dispose();

                response.CurrentEcrSequentialNumber = ecrSequence;
                response.PaymentGatewayTransaction = transaction;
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
        /// Connects, opens the terminal and sends DeviceControl(2, 2). The outcome goes only into
        /// SaveOrderResult: any failing step sets Failed and the driver message, and success sets
        /// PaymentGatewayAuthorizationMessage. No transaction record is built, and only Dispose is
        /// called at the end.
        /// </summary>
        public override InitializeResponse Initialize(InitializeRequest request)
        {
            var response = new InitializeResponse
            {
                Request = request
            };

            try
            {
                var saveOrderResult = new SaveOrderResult();
                var driver = InitializeDriver();
                var terminalId = request.TerminalId;
                var result = driver.Connect();

                if (result != 0)
                {
                    saveOrderResult.Failed = true;
                    saveOrderResult.ErrorMessage = driver.ExceptionMessage;

                    LogError($"Six Initialization Error: {result} \"{driver.ExceptionMessage}\"");
                }
                else
                {
                    // A missing TerminalId falls back to device "1", as in CancelTransaction and
                    // CloseDay.
                    if (terminalId != null)
                        driver.DeviceId = terminalId.Value.ToString();
                    else
                        driver.DeviceId = "1";

                    result = driver.Open();

                    if (result != 0)
                    {
                        LogError($"Six Initialization Error: {result} \"{driver.ExceptionMessage}\"");

                        saveOrderResult.Failed = true;
                        saveOrderResult.ErrorMessage = driver.ExceptionMessage;
                    }
                    else
                    {
                        result = driver.DeviceControl(2, 2);

                        if (result != 0)
                        {
                            LogError($"Six Initialization Error: {result} \"{driver.ExceptionMessage}\"");

                            saveOrderResult.Failed = true;
                            saveOrderResult.ErrorMessage = driver.ExceptionMessage;
                        }
                        else
                        {
                            LogInformation($"SixPayments initialization completed");
                            saveOrderResult.PaymentGatewayAuthorizationMessage = "Inicijalizacija uspješna";
                        }
                    }
                }

                driver.Dispose();

                response.SaveOrderResult = saveOrderResult;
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
        /// Closes the terminal period by calling Close and then Balance after Connect and Open,
        /// each only if the previous step returned 0. It returns a SixBalance record built from the
        /// driver state after the last step that ran.
        /// </summary>
        public override CloseDayResponse CloseDay(CloseDayRequest request)
        {
            var response = new CloseDayResponse
            {
                Request = request
            };

            try
            {
                var receiptText = new StringBuilder();

                var driver = InitializeDriver();

                var printOnOrderman = request.PrintOnOrderman;
                var terminalId = request.TerminalId;
                var userId = request.UserId;
                var terminalPos = request.POS;

                if (printOnOrderman)
                    driver.PrinterWidth = 32;
                else
                    driver.PrinterWidth = 40;

                var result = driver.Connect();

                if (result != 0)
                    LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");
                else
                {
                    if (terminalId != null)
                        driver.DeviceId = "" + terminalId.Value;
                    else
                        driver.DeviceId = "1";

                    result = driver.Open();

                    if (result != 0)
                        LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");
                    else
                    {
                        result = driver.Close();

                        if (result != 0)
                            LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");
                        else
                        {
                            // Each step's ReceiptText is appended here as it is produced. The
                            // record's SlipText, however, is read from the driver only once, after
                            // the last step.
                            receiptText.AppendLine(driver.ReceiptText);

                            result = driver.Balance();

                            if (result != 0)
                                LogError($"SixError: {result} \"{driver.ExceptionMessage}\"");
                            else
                                receiptText.AppendLine(driver.ReceiptText);
                        }
                    }
                }

                // result is the first nonzero step code, or the Balance result when every step
                // succeeded.
                var transaction = GetPaymentGatewayTransaction(driver, result);

                transaction.TransactionType = PaymentGatewayTransactionType.SixBalance;
                transaction.UserId = userId;
                transaction.PosId = terminalPos.Id;
                // Stores the request's TerminalId as given, which may be null, although the driver
                // was opened as device "1" in that case.
                transaction.TerminalId = terminalId;

                if (driver.ExceptionCode != 0)
                    LogError($"Code: {driver.ExceptionCode}" +
                             $"\r\n\tExceptionMessage: {driver.ExceptionMessage}" +
                             $"\r\n\tNativeMessage: {driver.NativeMessage}");
                else
                    LogError($"Day Closed" +
                             $"\r\nTransactionGuid: {transaction.TransactionGuid}" +
                             $"\r\n{transaction.SlipText}");

                driver.Disconnect();
                driver.Dispose();

                response.PaymentGatewayTransaction = transaction;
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
        /// This and the following operations are not offered by this gateway; they throw
        /// NotSupportedException straight to the caller, outside any catch.
        /// </summary>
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

        public override TopUpResponse TopUp(TopUpRequest request)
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

        /// <summary>
        /// Copies the driver's output properties into a new record and maps the step code to a
        /// PaymentGatewayResultCode. It only reads the driver, so it can be called after a failed
        /// step as well as after a commit.
        /// </summary>
        private PaymentGatewayTransaction GetPaymentGatewayTransaction(tk_eft.Driver driver, int result)
        {
            var resultInfo = new StringBuilder();
            
            // On success the text is a fixed approval word followed by "(0)"; otherwise it is the
            // driver message followed by the code, so message M with code 604 gives "M(604)".
            if (result == 0)
                resultInfo.AppendFormat("ODOBRENO({0})", result);
            else
                resultInfo.AppendFormat("{0}({1})",
                    driver.ExceptionMessage,
                    result);
            
            // DateTime starts as the local clock and may be replaced below. DccAmount is converted
            // from hundredths, so 1575 becomes 15.75, and 0 stays zero.
            var transaction = new PaymentGatewayTransaction
            {
                AID = driver.AID,
                AuthorizationCode = driver.AuthCode,
                AuthorizationProvider = Enums.PaymentGatewayType.SIX,
                BrandID = driver.BrandId.ToString(),
                TransactionId = driver.RefNumber,
                TransactionNumberString = driver.TrxRefNum,
                TransactionSequence = driver.TrxSeqNum,
                CardCompanyName = driver.ApplicationName,
                TransactionResultInfo = resultInfo.ToString(),
                PaymentGatewayDeviceId = driver.TerminalId,
                EncryptedPAN = driver.EncryptedPan,
                EcrSequence = driver.ECRSequence.ToString(),
                CardId = driver.PrintableCardNumber,
                CardExpiration = driver.CardExpiration,
                DateTime = DateTime.Now,
                Currency = driver.Currency,
                ForeignCurrency = driver.DccCurrency,
                DccExchangeRate = driver.DccExrate,
                DccNote = driver.DccDisclaimerText,
                DccAmount = driver.DccAmount != 0 ? ((decimal) driver.DccAmount / 100.00M) : decimal.Zero,
                TransactionDisclaimer = driver.FeeDisclaimerText,
                ActId = driver.ActivationSequence,
                AccountingPeriod = driver.BookingPeriod,
                SlipText = driver.ReceiptText
            };

            // Inserts a comma DccExrateExp digits from the right, so "1234567" with exponent 4
            // becomes "123,4567". When the string is not longer than the exponent, the raw digits
            // from the initializer are kept.
            if (!String.IsNullOrEmpty(driver.DccExrate) && driver.DccExrate.Length > driver.DccExrateExp)
                transaction.DccExchangeRate = driver.DccExrate.Insert(driver.DccExrate.Length - driver.DccExrateExp, ",");

            // The terminal's Time replaces the local clock only if it matches the exact "yyyyMMdd
            // HH:mm:ss" pattern under hr-HR culture and passes the SqlDateTime MinValue and
            // MaxValue comparisons.
            if (DateTime.TryParseExact(driver.Time, "yyyyMMdd HH:mm:ss", new CultureInfo("hr-HR"),
                    DateTimeStyles.None, out var dateDatetime))
                if ((SqlDateTime) dateDatetime >= SqlDateTime.MinValue &&
                    (SqlDateTime) dateDatetime <= SqlDateTime.MaxValue)
                    transaction.DateTime = dateDatetime;

            // Any code other than 0, 101, 604 and 815, including negative ones, becomes
            // AuthorizationFailed.
            switch (result)
            {
                case 0:
                    transaction.TransactionResult = PaymentGatewayResultCode.Success;
                    break;
                case 101:
                    transaction.TransactionResult = PaymentGatewayResultCode.UserTimeout;
                    break;
                case 604:
                    transaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
                    break;
                case 815:
                    transaction.TransactionResult = PaymentGatewayResultCode.SixPaymentsMpdDriverServiceNotStarted;
                    break;
                default:
                    transaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    break;
            }

            return transaction;
        }

        /// <summary>
        /// Returns the name of a public static field of tk_eft.DriverConstants, inherited ones
        /// included, whose declared type is exactly T and whose value equals value, optionally
        /// requiring a name prefix; here it only makes DccMode readable in logs. Because the type
        /// test is exact, an int value never matches a long constant; with no match the result is
        /// an empty string. If two matching fields share a value, the one returned depends on
        /// reflection order, which .NET does not guarantee.
        /// </summary>
        private string GetConstantName<T>(T value, string constantPrefix = null)
        {
            var comparer = EqualityComparer<T>.Default;

            var fields = typeof(tk_eft.DriverConstants).GetFields(System.Reflection.BindingFlags.Static |
                                                                  System.Reflection.BindingFlags.Public |
                                                                  System.Reflection.BindingFlags.FlattenHierarchy);

            foreach (var fi in fields)
                if (fi.FieldType == typeof(T) && comparer.Equals(value, (T) fi.GetValue(null)))
                    if (constantPrefix == null || fi.Name.StartsWith(constantPrefix))
                        return fi.Name;

            return "";
        }

        /// <summary>
        /// Takes the currency from its configuration entry when that entry exists and is non-empty,
        /// otherwise from the country settings for CountryCode. The language is handled the same
        /// way, falling back to "hr". The first entry with a matching name wins, and the fields
        /// stay changed for later calls on this instance.
        /// </summary>
        private void SetCurrencyAndLanguage(System.Collections.Generic.IEnumerable<PosCustomConfiguration> posCustomConfigurations)
        {
            var ppcCurrencyCode =
                posCustomConfigurations.FirstOrDefault(x =>
                    x.Name == SixPaymentsPaymentGateway.SixPaymentsServiceCurrencyCode);

            if (ppcCurrencyCode != null && !string.IsNullOrEmpty(ppcCurrencyCode.StringValue))
            {
                CURRENCY_CODE = ppcCurrencyCode.StringValue;
                
                LogInformation($"SixPayments CurrencyCode found and set ({ppcCurrencyCode.StringValue}) ...");
            }
            else
            {
                var valueIso4217 = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValuteISO4217();
                
                CURRENCY_CODE = valueIso4217;

                LogInformation(
                    $"No SixPayments CurrencyCode configuration, default ({valueIso4217}) will be used ...");
            }

            var ppcLanguageCode =
                posCustomConfigurations.FirstOrDefault(x =>
                    x.Name == SixPaymentsPaymentGateway.SixPaymentsServiceLanguageCode);

            if (ppcLanguageCode != null && !string.IsNullOrEmpty(ppcLanguageCode.StringValue))
            {
                LANGUAGE_CODE = ppcLanguageCode.StringValue;
                
                LogInformation($"SixPayments LanguageCode found and set ({ppcLanguageCode.StringValue}) ...");
            }
            else
            {
                LANGUAGE_CODE = "hr";
                
                LogInformation($"No SixPayments LanguageCode configuration, default (hr) will be used ...");
            }
        }

        /// <summary>
        /// Creates a fresh driver for each operation, seeded with the current currency and language
        /// fields.
        /// </summary>
        private tk_eft.Driver InitializeDriver()
        {
            var driver = new tk_eft.Driver
            {
                PrintCharSet = 2,
                Currency = CURRENCY_CODE,
                Language = LANGUAGE_CODE,
                ReceiptOptions = 5
            };

            return driver;
        }
    }
}
