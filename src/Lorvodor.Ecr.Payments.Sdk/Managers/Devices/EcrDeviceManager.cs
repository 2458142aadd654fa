/*
 * Drives a payment terminal over a TCP or serial ECR link: it builds authorisation and
 * administrative requests, sends them, blocks until a reply arrives, and either maps the reply
 * into a PaymentGatewayTransaction or returns the administrative response. Connect creates the ECR
 * master and attaches one message handler and two error handlers to its events. Those handlers
 * store the reply and raise a received flag that SendMessage polls. Each transaction method calls
 * SendMessage, then ReceivedAuthorisationResponse to turn an error, timeout or wrong reply into an
 * exception, then copies caller context and amounts onto the result. Connect must run before any
 * request, Dispose detaches the handlers, and Reconnect chains the two.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Managers.Devices
{
    using ECR_API;
    using ECR_API.Communication;
    using ECR_API.Master;
    using ECR_API.Message;
    using ECR_API.Message.Composer;
    using ECR_API.Message.Decomposer;
    using ECR_API.Message.E2P;
    using ECR_API.Message.P2E;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using Models;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Lorvodor.Ecr.Payments.Sdk.Enums;

    /// <summary>
    /// Holds one connection and one pending reply at a time. The stored reply and received flag are
    /// written by the event handlers and read by SendMessage and the code after it, so each reply
    /// must be read before the next send resets them.
    /// </summary>
    public class EcrDeviceManager : IDisposable
    {
        #region Private Constants
        /// <summary>
        /// Separates the login part from the password part in the Logon Info field.
        /// </summary>
        private const char FIELD_SEPARATOR = ';';
        /// <summary>
        /// Sent as the terminal and source identifiers of every request. The terminalId arguments
        /// of the public methods are only copied onto the returned transaction and are never sent.
        /// </summary>
        private const ushort TERMINAL_ID = 0;
        private const ushort SOURCE_ID = 0;
        /// <summary>
        /// Names that SendMessage looks up in the custom POS configurations to override the
        /// response timeout, the retry count and the delay between retries.
        /// </summary>
        private const string ECR_MSTART_TransactionTimeout = "ECR.MSTART.TransactionTimeout";
        private const string ECR_MSTART_TransactionRetryCount = "ECR.MSTART.TransactionRetryCount";
        private const string ECR_MSTART_TransactionDelayBetweenRetries = "ECR.MSTART.TransactionDelayBetweenRetries";
        #endregion

        #region Private Variables
        /// <summary>
        /// Response received
        /// </summary>
        private bool _responseReceived = false;

        /// <summary>
        /// Response message
        /// </summary>
        private object _responseMessage = null;

        /// <summary>
        /// ECR master
        /// </summary>
        private ECRMaster _master;

        /// <summary>
        /// Device configuration for payment terminal operation
        /// </summary>
        private PaymentGatewayDeviceConfiguration _ecrConfiguration;

        /// <summary>
        /// Custom POS configurations
        /// </summary>
        private IEnumerable<PosCustomConfiguration> _customConfigurations;

        /// <summary>
        /// Transaction timeout
        /// </summary>
        private readonly int? _transactionTimeout;

        /// <summary>
        /// Transaction retry count
        /// </summary>
        private readonly int? _transactionRetryCount;

        /// <summary>
        /// Delay between retries in miliseconds
        /// </summary>
        private readonly int? _transactionDelayBetweenRetries;
        #endregion

        #region Public Properties
        /// <summary>
        /// Describes the last failure: a send exception, "Response timeout", or the text passed to
        /// the connection or receive error handler. ReceivedAuthorisationResponse uses it as the
        /// exception message when no reply was stored.
        /// </summary>
        public string LastErrorMessage { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// ECR client
        /// </summary>
        /// <param name="deviceConfiguration">ECR configuration</param>
        public EcrDeviceManager(PaymentGatewayDeviceConfiguration deviceConfiguration, IEnumerable<PosCustomConfiguration> customConfigurations = null, EcrSdkLogFactory loggerFactory = null)
        {
            // Supplies the cashier credentials for Logon. Connect overwrites it with the
            // configuration it is given, and Reconnect reuses that stored value.
            this._ecrConfiguration = deviceConfiguration;
            this._customConfigurations = customConfigurations;
            // Replaces the no-op logger set by the field initializer, which runs before the
            // constructor body. Passing null leaves no logger, and the log helpers then skip
            // logging through their null-conditional call.
            this._logFactory = loggerFactory;
        }

        #endregion

        #region Log Factory
        private EcrSdkLogFactory _logFactory = new EcrSdkLogFactory((EcrSdkLogLevel logLevel, string logMessage, object logObject, Exception logException) => { });
        public EcrSdkLogFactory Logger
        {
            get
            {
                // A delegate with more than one target is rejected on every read. Every log helper
                // reads this property, so each one throws InvalidOperationException while a
                // multicast logger is set.
                if (_logFactory != null && _logFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for LogFactory is unsupported.");
                }

                return _logFactory;
            }
            // The setter accepts any delegate, including null or a multicast one; the check only
            // happens when the property is read.
            set { _logFactory = value; }
        }
        #endregion

        #region Interface

        /// <summary>
        /// Remembered from the last Connect so Dispose knows whether the master is a TCPECRMaster
        /// with a connection-error event to detach. It stays Tcp until Connect runs.
        /// </summary>
        private PaymentGatewayInterfaceType _interface = PaymentGatewayInterfaceType.Tcp;

        /// <summary>
        /// Send authorize transaction request
        /// </summary>
        /// <param name="authorizeAmount">Authorized Amount</param>
        /// <param name="sequentialNumber">Transaction number</param>
        /// <returns></returns>
        public PaymentGatewayTransaction Authorize(int terminalId, decimal authorizeAmount, int sequentialNumber, User user, POS pos, DateTime accountingDate)

        {
            // Forwards user.Id to the other overload, which takes the user id before the amount.
            return Authorize(terminalId, user.Id, authorizeAmount, sequentialNumber, pos, accountingDate);
        }

        /// <summary>
        /// Send authorize transaction request
        /// </summary>
        /// <param name="amount">Authorized Amount</param>
        /// <param name="sequentialNumber">Transaction number</param>
        /// <returns></returns>
        public PaymentGatewayTransaction Authorize(int termainalId, int userId, decimal amount, int sequentialNumber, POS pos, DateTime accountingDate)
        {
            // The amount is sent in hundredths: 12.34 becomes 1234, and any further fraction is
            // truncated by the cast, so 12.345 also becomes 1234. The cast to ushort keeps only
            // the low 16 bits of the sequence number in an unchecked context, so 65537 becomes 1.
            AuthorisationRequest authorisationRequest = new AuthorisationRequest
            (
                    TERMINAL_ID,
                    SOURCE_ID,
                    (ushort)sequentialNumber,
                    TransactionTypeField.TransactionType_Authorisation,
                    PrinterFlagField.PrinterFlag_NoPrinting
            )
            {
                TransactionAmount1 = (ulong)(amount * 100)
            };

            // Blocks until a reply, an error or the timeout. When a retry count is configured, a
            // failed attempt may be resent as a Retry transaction.
            SendMessage(authorisationRequest);

            // Throws when the terminal answered with an Error or when no authorisation response
            // was stored, so the code below always has a reply to map.
            var response = ReceivedAuthorisationResponse();

            var result = response.FromECRAuthorizationResponse();

            result.AccountingDate = accountingDate;
            result.PosId = pos.Id;
            result.TerminalId = termainalId;
            result.UserId = userId;
            result.TransactionType = PaymentGatewayTransactionType.Sale;
            // Converts hundredths back to currency: an Amount1 of 1250 gives 12.50. A missing
            // amount becomes 0, while a missing tip stays null.
            var amountFromEcr = response.Amount1.HasValue ? ((decimal)response.Amount1.Value / 100) : 0;
            var tipAmountFromEcr = response.Amount2.HasValue ? ((decimal?)response.Amount2.Value / 100) : null;

            result.Amount = amountFromEcr;
            result.TipAmount = tipAmountFromEcr;
            // A missing signature flag counts as not required.
            result.RequiresSignature = response.SignatureRequired.GetValueOrDefault();

            // Records the sequence number that was actually sent, which is the value after the
            // ushort cast.
            result.EcrSequence = authorisationRequest.SequenceNumber.ToString();
            // AdditionalInformation is read as a balance in hundredths when it parses as a decimal
            // in the current culture: "1500" gives 15.00. Otherwise Balance is left as the mapper
            // set it.
            if (decimal.TryParse(response.AdditionalInformation, out decimal parsedBalance))
            {
                parsedBalance = parsedBalance / 100.00M;
                result.Balance = parsedBalance;
            }

            // A failed reply with no card number keeps the disclaimer produced by
            // FromECRAuthorizationResponse, falling back to the generic failure text only when
            // that is blank. Any other reply prefers the terminal's display message, then the text
            // built from the response.
            if (string.IsNullOrEmpty(response.CardNumber) && result.TransactionResult != PaymentGatewayResultCode.Success)
            {
                if (string.IsNullOrWhiteSpace(result.TransactionDisclaimer))
                    result.TransactionDisclaimer = Resources.Store.Helpers.EcrTranscationFailedMessage;
            }
            else if (!string.IsNullOrEmpty(response.DisplayMessage))
            {
                result.TransactionDisclaimer = response.DisplayMessage;
            }
            else
            {
                result.TransactionDisclaimer = response.GetMessageFromEcrResponse();
            }

            return result;
        }

        /// <summary>
        /// Cancels an earlier transaction by sending its transaction number and authorisation code.
        /// The original must carry a TransactionNumber, because .Value throws on null, and the
        /// number is cast to uint.
        /// </summary>
        public PaymentGatewayTransaction CancelPreviousTransaction(PaymentGatewayTransaction paymentGatewayTransaction, int sequentialNumber, POS pos, int userId, DateTime accountingDate, int? terminalId = null)
        {
            AuthorisationRequest authorisationRequest = new AuthorisationRequest
            (
                    TERMINAL_ID,
                    SOURCE_ID,
                    (ushort)sequentialNumber,
                    TransactionTypeField.TransactionType_Cancellation,
                    PrinterFlagField.PrinterFlag_NoPrinting
            )
            {
                TransactionNumber = (uint)paymentGatewayTransaction.TransactionNumber.Value,
                AuthorisationCode = paymentGatewayTransaction.AuthorizationCode
            };

            SendMessage(authorisationRequest);

            var response = ReceivedAuthorisationResponse();

            var result = response.FromECRAuthorizationResponse();

            result.AccountingDate = accountingDate;
            // Unlike Authorize, the time is stamped locally here instead of being left to the
            // mapper.
            result.DateTime = DateTime.Now;
            result.PosId = pos.Id;
            result.TerminalId = terminalId;
            result.UserId = userId;
            // Links the storno to the original and records the original amount negated, so 25.00
            // becomes -25.00 whatever amount the reply carries.
            result.TransactionType = PaymentGatewayTransactionType.Storno;
            result.LinkedTransaction = paymentGatewayTransaction.TransactionGuid;
            result.PaymentMethodId = paymentGatewayTransaction.PaymentMethodId;
            result.Amount = paymentGatewayTransaction.Amount * (-1);

            result.EcrSequence = authorisationRequest.SequenceNumber.ToString();

            if (decimal.TryParse(response.AdditionalInformation, out decimal parsedBalance))
            {
                parsedBalance = parsedBalance / 100.00M;
                result.Balance = parsedBalance;
            }
            else
            {
                // Unlike the other methods, an unparsable balance clears Balance instead of
                // leaving the mapper's value.
                result.Balance = null;
            }

            // There is no generic failure fallback here: the display message wins, otherwise the
            // text built from the response is used.
            if (!string.IsNullOrEmpty(response.DisplayMessage))
            {
                result.TransactionDisclaimer = response.DisplayMessage;
            }
            else
            {
                result.TransactionDisclaimer = response.GetMessageFromEcrResponse();
            }

            return result;
        }

        /// <summary>
        /// A balance inquiry sends no amount, so the balance comes only from AdditionalInformation.
        /// </summary>
        public PaymentGatewayTransaction GetBalance(POS pos, int sequentialNumber, int terminalId, int userId, DateTime accountingDate)
        {
            AuthorisationRequest authorisationRequest = new AuthorisationRequest
            (
                    TERMINAL_ID,
                    SOURCE_ID,
                    (ushort)sequentialNumber,
                    TransactionTypeField.TransactionType_BalanceInquiry,
                    PrinterFlagField.PrinterFlag_NoPrinting
            );

            SendMessage(authorisationRequest);

            var tAuthorisationResponse = ReceivedAuthorisationResponse();
            var result = tAuthorisationResponse.FromECRAuthorizationResponse();

            result.AccountingDate = accountingDate;
            result.DateTime = DateTime.Now;
            result.PosId = pos.Id;
            result.TerminalId = terminalId;
            result.UserId = userId;
            result.TransactionType = PaymentGatewayTransactionType.Balance;

            result.EcrSequence = authorisationRequest.SequenceNumber.ToString();

            if (decimal.TryParse(tAuthorisationResponse.AdditionalInformation, out decimal parsedBalance))
            {
                parsedBalance = parsedBalance / 100.00M;
                result.Balance = parsedBalance;
            }

            string transactionDisclaimer = result.TransactionDisclaimer;

            // Makes the same choice as Authorize but without the display-message branch. Any reply
            // that has a card number or succeeded gets the text built from the response.
            if (string.IsNullOrEmpty(tAuthorisationResponse.CardNumber) && result.TransactionResult != PaymentGatewayResultCode.Success)
            {
                if (string.IsNullOrWhiteSpace(transactionDisclaimer))
                    transactionDisclaimer = Resources.Store.Helpers.EcrTranscationFailedMessage;
            }
            else
            {
                transactionDisclaimer = tAuthorisationResponse.GetMessageFromEcrResponse();
            }
            result.TransactionDisclaimer = transactionDisclaimer;

            return result;
        }

        /// <summary>
        /// Sends the amount in hundredths as Authorize does, so 10.50 becomes 1050. It records the
        /// requested amount on the result rather than any amount in the reply.
        /// </summary>
        public PaymentGatewayTransaction TopUp(decimal Amount, int sequentialNumber, POS pos, int TerminalId, int userId, DateTime accountingDate)
        {
            AuthorisationRequest authorisationRequest = new AuthorisationRequest
            (
                    TERMINAL_ID,
                    SOURCE_ID,
                    (ushort)sequentialNumber,
                    TransactionTypeField.TransactionType_MerchantTopUpBalance,
                    PrinterFlagField.PrinterFlag_NoPrinting
            );
            authorisationRequest.TransactionAmount1 = (ulong)(Amount * 100);

            SendMessage(authorisationRequest);

            var tAuthorisationResponse = ReceivedAuthorisationResponse();

            var result = tAuthorisationResponse.FromECRAuthorizationResponse();
            result.AccountingDate = accountingDate;
            result.PosId = pos.Id;
            result.TerminalId = TerminalId;
            result.UserId = userId;
            result.TransactionType = PaymentGatewayTransactionType.TopUpAdd;
            result.Amount = Amount;

            result.EcrSequence = authorisationRequest.SequenceNumber.ToString();
            if (decimal.TryParse(tAuthorisationResponse.AdditionalInformation, out decimal parsedBalance))
            {
                parsedBalance = parsedBalance / 100.00M;
                result.Balance = parsedBalance;
            }

            if (string.IsNullOrEmpty(tAuthorisationResponse.CardNumber) && result.TransactionResult != PaymentGatewayResultCode.Success)
            {
                if (string.IsNullOrWhiteSpace(result.TransactionDisclaimer))
                    result.TransactionDisclaimer = Resources.Store.Helpers.EcrTranscationFailedMessage;
            }
            else if (!string.IsNullOrEmpty(tAuthorisationResponse.DisplayMessage))
            {
                result.TransactionDisclaimer = tAuthorisationResponse.DisplayMessage;
            }
            else
            {
                result.TransactionDisclaimer = tAuthorisationResponse.GetMessageFromEcrResponse();
            }

            return result;
        }

        /// <summary>
        /// A withdrawal request sends no amount; the terminal reports the amount it paid out in
        /// Amount1.
        /// </summary>
        public PaymentGatewayTransaction Cashout(POS pos, int sequentialNumber, int TerminalId, int userId, DateTime accountingDate)
        {
            AuthorisationRequest authorisationRequest = new AuthorisationRequest
            (
                    TERMINAL_ID,
                    SOURCE_ID,
                    (ushort)sequentialNumber,
                    TransactionTypeField.TransactionType_MerchantWithdrawCash,
                    PrinterFlagField.PrinterFlag_NoPrinting
            );

            SendMessage(authorisationRequest);

            var tAuthorisationResponse = ReceivedAuthorisationResponse();

            var result = tAuthorisationResponse.FromECRAuthorizationResponse();
            result.AccountingDate = accountingDate;
            result.PosId = pos.Id;
            result.TerminalId = TerminalId;
            result.UserId = userId;
            result.TransactionType = PaymentGatewayTransactionType.Cashout;

            result.EcrSequence = authorisationRequest.SequenceNumber.ToString();

            decimal amount = 0.00M;

            // Amount1 is converted through its string form. When Amount1 is missing, amount stays
            // 0 and this step leaves Balance untouched.
            if (tAuthorisationResponse.Amount1.HasValue)
            {
                if (decimal.TryParse(Convert.ToString(tAuthorisationResponse.Amount1), out amount))
                {
                    //ecr always sends amount with two decimals (ex. for 1 KM, communication will contain 100)
                    //that is why we divide it with 100 to get correct amount
                    amount = amount / 100.00M;
                    result.Balance = amount;
                }
            }
            // Cash leaving the merchant is recorded as negative: an Amount1 of 2000 gives 20.00
            // and an Amount of -20.00. The provisional Balance set above is replaced whenever
            // AdditionalInformation parses.
            result.Amount = amount * (-1);
            if (decimal.TryParse(tAuthorisationResponse.AdditionalInformation, out decimal parsedBalance))
            {
                parsedBalance = parsedBalance / 100.00M;
                result.Balance = parsedBalance;
            }

            string transactionDisclaimer = result.TransactionDisclaimer;

            // Uses the same three-way disclaimer choice as Authorize: failure fallback, then
            // display message, then text built from the response.
            if (string.IsNullOrEmpty(tAuthorisationResponse.CardNumber) && result.TransactionResult != PaymentGatewayResultCode.Success)
            {
                if (string.IsNullOrWhiteSpace(transactionDisclaimer))
                    transactionDisclaimer = Resources.Store.Helpers.EcrTranscationFailedMessage;
            }
            else if (!string.IsNullOrEmpty(tAuthorisationResponse.DisplayMessage))
            {
                transactionDisclaimer = tAuthorisationResponse.DisplayMessage;
            }
            else
            {
                transactionDisclaimer = tAuthorisationResponse.GetMessageFromEcrResponse();
            }
            result.TransactionDisclaimer = transactionDisclaimer;

            return result;
        }

        /// <summary>
        /// Logs the cashier in. The password bytes are copied into a fixed 9-byte buffer padded
        /// with zeros, and SHA-1 is taken over all 9 bytes. A password longer than 9 UTF-8 bytes
        /// makes CopyTo throw.
        /// </summary>
        public AdministrativeResponse Logon(int sequentialNumber)
        {
            this.LogInformation($"MstartEcrHelper.Logon");
            SHA1Managed crypto = new SHA1Managed();
            byte[] data = new byte[9];
            Encoding.UTF8.GetBytes(_ecrConfiguration.CashierPassword).CopyTo(data, 0);
            byte[] hash = crypto.ComputeHash(data, 0, data.Length); ;
            StringBuilder sb = new StringBuilder();
            // Each hash byte becomes two hex digits, upper-cased below, giving a 40-character
            // digest.
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            // Info is "L" plus the cashier, the field separator, then "P" plus the digest; a
            // cashier of 7 gives "L7;P" followed by the 40 hex digits.
            var requestLogon = new AdministrativeRequest(
                TERMINAL_ID,
                SOURCE_ID,
                (ushort)sequentialNumber,
                AdministrativeCommandTypeField.AdministrativeCommandType_Logon)
            {
                Info = $"L{this._ecrConfiguration.Cashier}{FIELD_SEPARATOR}P{sb.ToString().ToUpper()}"
            };

            this.LogInformation("Logging in...");
            // Administrative requests never take the retry path, so a send failure propagates
            // straight from the master.
            SendMessage(requestLogon);

            // Only an Error reply is turned into an exception. After a timeout the stored reply is
            // null and the cast below returns null; any other reply type makes the cast throw
            // InvalidCastException.
            if (this._responseMessage is Error)
            {
                var error = (Error)this._responseMessage;
                throw new Exception(error.DisplayMessage ?? "ECR fatal error");
            }

            return (AdministrativeResponse)this._responseMessage;
        }

        /// <summary>
        /// Follows the same send-and-cast sequence as Logon, using a reset command and no
        /// credentials.
        /// </summary>
        public AdministrativeResponse ResetTerminal(int sequenceNumber)
        {
            var requestReset = new AdministrativeRequest(
                TERMINAL_ID,
                SOURCE_ID,
                (ushort)sequenceNumber,
                AdministrativeCommandTypeField.AdministrativeCommandType_Reset);

            SendMessage(requestReset);

            if (this._responseMessage is Error)
            {
                var error = (Error)this._responseMessage;
                throw new Exception(error.DisplayMessage ?? "ECR fatal error");
            }

            return (AdministrativeResponse)this._responseMessage;
        }

        /// <summary>
        /// Sends one message and blocks the calling thread until a handler stores a reply, an error
        /// handler fires, or the timeout passes. It returns nothing; callers read the stored reply
        /// and LastErrorMessage afterwards.
        /// </summary>
        public void SendMessage(E2PMessage message)
    {
        try
        {
            // Administrative requests are logged by type name only, so Logon's Info with the
            // password digest is not serialized. A serialization failure is logged and does not
            // stop the send.
            object loggedMessage = message is AdministrativeRequest ? (object)message.GetType().Name : message;
            this.LogInformation(
                $"EcrDeviceManager.SendMessage: \r\n{Newtonsoft.Json.JsonConvert.SerializeObject(loggedMessage, Newtonsoft.Json.Formatting.Indented)}");
        }
        catch (Exception ex)
        {
            this.LogError($"EcrDeviceManager.SendMessage: {ex}", ex);
        }

        const int DEFAULT_TRANSACTION_RETRY_COUNT = 1;
        const int DEFAULT_TRANSACTION_DELAY_BETWEEN_RETRIES = 500;

        int? retryCount;
        int delayBetweenRetries;
        int transactonTimeout;

        #region Load config parameters for transaction retry and transaction timeout - if not in config for pos then use default values.

        // Defaults: no retries, 2000 ms between retries, and 45 seconds per wait.
        retryCount = null;
        delayBetweenRetries = 2000;
        transactonTimeout = 45;

        // Each override comes from the first configuration with the matching name and is truncated
        // to int. A timeout is used when above 0, a retry count only when above 1, and a delay
        // only when above 500 ms, otherwise 2000 ms stays. So a configured delay of 300 yields
        // 2000, and a retry count of 1 leaves retries off.
        if (this._customConfigurations != null && this._customConfigurations.Any())
        {
            var transactionTimeoutConfigurationValue = this._customConfigurations.FirstOrDefault(x => x.Name == ECR_MSTART_TransactionTimeout);
            if (transactionTimeoutConfigurationValue != null && transactionTimeoutConfigurationValue.DecimalValue != null && transactionTimeoutConfigurationValue.DecimalValue > 0) { transactonTimeout = (int)transactionTimeoutConfigurationValue.DecimalValue; }

            var retryCountConfigurationValue = this._customConfigurations.FirstOrDefault(x => x.Name == ECR_MSTART_TransactionRetryCount);
            if (retryCountConfigurationValue != null && retryCountConfigurationValue.DecimalValue != null && retryCountConfigurationValue.DecimalValue > DEFAULT_TRANSACTION_RETRY_COUNT) { retryCount = (int)retryCountConfigurationValue.DecimalValue; }

            var delayBetweenRetriesConfigurationValue = this._customConfigurations.FirstOrDefault(x => x.Name == ECR_MSTART_TransactionDelayBetweenRetries);
            if (delayBetweenRetriesConfigurationValue != null && delayBetweenRetriesConfigurationValue.DecimalValue != null && delayBetweenRetriesConfigurationValue.DecimalValue > DEFAULT_TRANSACTION_DELAY_BETWEEN_RETRIES) { delayBetweenRetries = (int)delayBetweenRetriesConfigurationValue.DecimalValue; }
        }
        #endregion

        // Only authorisation requests are retried, and only when a retry count was configured.
        if (message is AuthorisationRequest authorisationRequest && retryCount != null && retryCount > 0)
        {
            int retriesLeft = retryCount.Value;
            this.LogInformation($"EcrDeviceManager.SendMessage: Detected {ECR_MSTART_TransactionRetryCount} config flag. Proceeding with retry option...");
            while (true)
            {
                // Resets the shared state before each attempt, so a reply or error from the
                // previous attempt cannot end this wait.
                this._responseMessage = null;
                this._responseReceived = false;
                this.LastErrorMessage = null;

                try
                {
                    // A send failure is stored instead of thrown, so it counts as a failed
                    // attempt. The wait below then runs until a handler fires or the timeout
                    // passes.
                    _master.Send(message);
                }
                catch (Exception ex)
                {
                    this.LastErrorMessage = ex.ToString();
                }

                DateTime start = DateTime.Now;

                while (!this._responseReceived)
                {
                    // Gives up once the elapsed time exceeds the timeout: with 45 seconds, after
                    // just over 45 s, checking every 50 ms.
                    if (DateTime.Now.AddSeconds(-transactonTimeout) > start)
                    {
                        this.LastErrorMessage = $"Response timeout";
                        break;
                    }
                    else
                        System.Threading.Thread.Sleep(50);
                }

                // An attempt fails when no reply came but an error text is set (a timeout or send
                // failure) or when the reply is an Error. Any other reply ends the loop.
                if ((this._responseMessage == null && this.LastErrorMessage != null) || this._responseMessage is Error)
                {
                    try
                    {
                        // Rebuilds the link before the next attempt. A reconnect failure is only
                        // logged, and the next send then fails into LastErrorMessage.
                        Reconnect();
                    }
                    catch (Exception ex)
                    {
                        this.LogError($"EcrDeviceManager.SendMessage: {ex}", ex);
                    }

                    if (this._responseMessage == null)
                        this.LogInformation("EcrDeviceManager.SendMessage: Response is null");
                    if (!string.IsNullOrEmpty(this.LastErrorMessage))
                        this.LogInformation($"EcrDeviceManager.SendMessage: LastErrorMessage={(this.LastErrorMessage)}");
                    // After the first failure, the message is replaced by a Retry transaction with
                    // the same identifiers, sequence number and printer flag, and later attempts
                    // resend that.
                    if (retriesLeft == retryCount)
                        message = new AuthorisationRequest(authorisationRequest.TerminalId, authorisationRequest.SourceId, authorisationRequest.SequenceNumber, TransactionTypeField.TransactionType_Retry, authorisationRequest.PrinterFlag);
                    // For a retry count of 3, the failures leave 2, then 1, then 0, which stops
                    // after three attempts in all. An Error from the last attempt is not cleared,
                    // so ReceivedAuthorisationResponse throws with its text.
                    if (--retriesLeft == 0)
                    {
                        this.LogInformation($"EcrDeviceManager.SendMessage: Retry count exceeded. Aborting!");
                        break;
                    }
                    else
                        this.LogInformation($"EcrDeviceManager.SendMessage: Retries left {retriesLeft} of maximum {retryCount} with delay {delayBetweenRetries}ms");
                    // Logs a stored Error reply and clears it before waiting and resending.
                    if (_responseMessage != null)
                    {
                        this.LogError($"EcrDeviceManager.SendMessage - ERROR received: {Newtonsoft.Json.JsonConvert.SerializeObject(_responseMessage, Newtonsoft.Json.Formatting.Indented)}");
                        this._responseMessage = null;
                    }
                    System.Threading.Thread.Sleep(delayBetweenRetries);
                    try
                    {
                        this.LogInformation("EcrDeviceManager.SendMessage: \r\n" + Newtonsoft.Json.JsonConvert.SerializeObject(message, Newtonsoft.Json.Formatting.Indented));
                    }
                    catch (Exception ex)
                    {
                        this.LogError($"EcrDeviceManager.SendMessage: {ex}", ex);
                    }
                }
                else
                    break;
            }
        }
        else
        {

            // Without retries, LastErrorMessage is not cleared first and a send exception
            // propagates to the caller. The wait polls every millisecond.
            this._responseMessage = null;
            this._responseReceived = false;

            _master.Send(message);

            DateTime start = DateTime.Now;

            while (!this._responseReceived)
            {
                if (DateTime.Now.AddSeconds(-transactonTimeout) > start)
                {
                    this.LastErrorMessage = $"Response timeout";
                    break;
                }
                System.Threading.Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// A connection failure ends the current wait with no reply and leaves the description for
    /// ReceivedAuthorisationResponse to throw.
    /// </summary>
    private void MasterConnectionErrorHandler(string errorDescription)
        {
            this._responseMessage = null;
            this._responseReceived = true;
            this.LastErrorMessage = errorDescription;
            try
            {
                this.LogInformation($"master_ConnectionErrorHandler: {LastErrorMessage}");
            }
            catch (Exception ex)
            {
                this.LogError($"master_ConnectionErrorHandler: {ex}", ex);
            }
        }

        /// <summary>
        /// A receive failure ends the wait in the same way as a connection failure: no reply, and
        /// the description becomes LastErrorMessage.
        /// </summary>
        private void master_ReceiveErrorHandler(string errorDescription)
        {
            this._responseMessage = null;
            this._responseReceived = true;
            this.LastErrorMessage = errorDescription;
            try
            {
                this.LogInformation($"master_ReceiveErrorHandler: {LastErrorMessage}");
            }
            catch (Exception ex)
            {
                this.LogError($"master_ReceiveErrorHandler: {ex}", ex);
            }
        }

        /// <summary>
        /// Acts as the single handler for every message event the master raises. A logging failure
        /// is caught so that the reply is still stored.
        /// </summary>
        private void ECRMasterMessageHandler(object message)
        {
            try
            {
                this.LogInformation($"ECRMasterMessageHandler: {Newtonsoft.Json.JsonConvert.SerializeObject(message, Newtonsoft.Json.Formatting.Indented)}");
            }
            catch (Exception ex)
            {
                this.LogError($"ECRMasterMessageHandler: {ex}", ex);
            }
            // Progress events (card inserted or removed, EMV application, hold, PIN entry) are
            // logged but do not end the wait. Every other message, including a check-track2 event,
            // a break response or a status response, is taken as the reply.
            if (message is CardInsertEvent || message is CardRemovedEvent || message is EMVApplicationEvent || message is Hold || message is PINEntryEvent)
            {
                return;
            }
            this._responseMessage = message;
            this._responseReceived = true;
        }

        /// <summary>
        /// Turns the stored reply into an authorisation response or an exception. An Error throws
        /// with its display message; a missing or differently typed reply throws with
        /// LastErrorMessage, for instance "Response timeout".
        /// </summary>
        private AuthorisationResponse ReceivedAuthorisationResponse()
        {
            //Handle thatError message was received
            if (this._responseMessage is Error ecrError)
            {
                throw new Exception(ecrError.DisplayMessage ?? "ECR fatal error");
            }

            //handle that AuthorisationResponse message was not received
            var response = this._responseMessage as AuthorisationResponse;

            if (response == null)
            {
                throw new Exception(this.LastErrorMessage ?? "ECR fatal error");
            }

            return response;
        }

        /// <summary>
        /// Disconnects, ignoring any failure, and detaches every handler Connect attached. The
        /// master is kept, so Reconnect's call to Connect replaces it.
        /// </summary>
        public void Dispose()
        {
            if (this._master != null)
            {
                try
                {
                    this._master.Disconnect();
                }
                catch
                {
                }

                this._master.AuthorisationResponseMessageHandler -=
                    this.ECRMasterMessageHandler;
                this._master.AdministrativeResponseMessageHandler -= this.ECRMasterMessageHandler;
                this._master.BreakResponseMessageHandler -= this.ECRMasterMessageHandler;
                this._master.CardInsertMessageHandler -= this.ECRMasterMessageHandler;
                this._master.CardRemovedMessageHandler -= this.ECRMasterMessageHandler;
                this._master.CheckTrack2EventMessageHandler -= this.ECRMasterMessageHandler;
                this._master.EMVApplicationEventMessageHandler -= this.ECRMasterMessageHandler;
                this._master.ErrorMessageHandler -= this.ECRMasterMessageHandler;
                this._master.HoldMessageHandler -= this.ECRMasterMessageHandler;
                this._master.PINEntryEventMessageHandler -= this.ECRMasterMessageHandler;
                this._master.TerminalStatusResponseMessageHandler -= this.ECRMasterMessageHandler;
                this._master.ReceiveErrorHandler -= this.master_ReceiveErrorHandler;
                // Chooses by the interface of the last Connect; the cast assumes the master was
                // then built for TCP.
                if (this._interface == PaymentGatewayInterfaceType.Tcp)
                {
                    ((TCPECRMaster)this._master).ConnectionErrorHandler -= this.MasterConnectionErrorHandler;
                }
            }
        }

        /// <summary>
        /// Builds a new master for the configured interface, attaches the handlers and opens the
        /// link. The connection log is best-effort: a failure while building its text, such as a
        /// missing TCP configuration, is swallowed.
        /// </summary>
        public void Connect(PaymentGatewayDeviceConfiguration ecrConfiguration)
        {
            try
            {
                var toLog = "";
                if (ecrConfiguration.InterfaceType == PaymentGatewayInterfaceType.Tcp)
                {
                    toLog = $"Connecting to ecr device TCP {ecrConfiguration.TcpConfiguration.IpAddress}:{ecrConfiguration.TcpConfiguration.IpPort}";
                }
                else
                {
                    toLog = $"Connecting to ecr device SERIAL:\r\n" + Newtonsoft.Json.JsonConvert.SerializeObject(ecrConfiguration.SerialConfiguration, Newtonsoft.Json.Formatting.Indented); ;
                }
                this.LogInformation(toLog, "EcrDeviceManager.Connect");
            }
            catch
            {
            }
            // Stored before the master is built, so Reconnect and Logon use this configuration.
            this._ecrConfiguration = ecrConfiguration;
            this._interface = ecrConfiguration.InterfaceType;
            switch (ecrConfiguration.InterfaceType)
            {
                case PaymentGatewayInterfaceType.Serial:
                    this._master = new SerialECRMaster(new SerialMessageComposer(),
                        new SerialMessageDecomposer(),
                         new SerialCommunicationInterface(
                            ecrConfiguration.SerialConfiguration.ComPort,
                            ecrConfiguration.SerialConfiguration.BaudRate,
                            ecrConfiguration.SerialConfiguration.Parity,
                            ecrConfiguration.SerialConfiguration.DataBits,
                            ecrConfiguration.SerialConfiguration.StopBit,
                            ecrConfiguration.SerialConfiguration.Handshake)
                        ); // for Serial communication.
                    break;
                case PaymentGatewayInterfaceType.Tcp:
                    // IPAddress.Parse throws on a malformed address, and the port must be set
                    // because .Value throws on null.
                    this._master = new TCPECRMaster(new TCPMessageComposer(),
                        new TCPMessageDecomposer(),
                         new TCPCommunicationInterface(
                             IPAddress.Parse(ecrConfiguration.TcpConfiguration.IpAddress),
                             ecrConfiguration.TcpConfiguration.IpPort.Value)
                        ); // for TCP communication
                    ((TCPECRMaster)this._master).ConnectionErrorHandler += new ConnectionErrorHandler(this.MasterConnectionErrorHandler);
                    break;
            }

            // Routes all events to one handler, which decides from the message type whether it is
            // the reply.
            this._master.AuthorisationResponseMessageHandler +=
                    new P2EMessageHandler<ECR_API.Message.P2E.AuthorisationResponse>(this.ECRMasterMessageHandler);
            this._master.AdministrativeResponseMessageHandler +=
                new P2EMessageHandler<ECR_API.Message.P2E.AdministrativeResponse>(this.ECRMasterMessageHandler);
            this._master.BreakResponseMessageHandler +=
                new P2EMessageHandler<ECR_API.Message.P2E.BreakResponse>(this.ECRMasterMessageHandler);
            this._master.CardInsertMessageHandler +=
                new P2EMessageHandler<CardInsertEvent>(this.ECRMasterMessageHandler);
            this._master.CardRemovedMessageHandler +=
                new P2EMessageHandler<CardRemovedEvent>(this.ECRMasterMessageHandler);
            this._master.CheckTrack2EventMessageHandler +=
                new P2EMessageHandler<CheckTrack2Event>(this.ECRMasterMessageHandler);
            this._master.EMVApplicationEventMessageHandler +=
                new P2EMessageHandler<EMVApplicationEvent>(this.ECRMasterMessageHandler);
            this._master.ErrorMessageHandler +=
                new P2EMessageHandler<Error>(this.ECRMasterMessageHandler);
            this._master.HoldMessageHandler +=
                new P2EMessageHandler<Hold>(this.ECRMasterMessageHandler);
            this._master.PINEntryEventMessageHandler +=
                new P2EMessageHandler<PINEntryEvent>(this.ECRMasterMessageHandler);
            this._master.TerminalStatusResponseMessageHandler +=
                new P2EMessageHandler<TerminalStatusResponse>(this.ECRMasterMessageHandler);
            this._master.ReceiveErrorHandler +=
                new ReceiveErrorHandler(this.master_ReceiveErrorHandler);

            try
            {
                // A failure here is logged and rethrown, leaving the handlers attached to an
                // unconnected master until Dispose detaches them.
                _master.Connect(); // establish TCP connection/open COM port
            }
            catch (Exception ex)
            {
                this.LogError(ex.ToString(), ex);
                throw;
            }
        }

        /// <summary>
        /// Tears down the current master and builds a fresh one from the stored configuration.
        /// SendMessage calls this after each failed retry attempt.
        /// </summary>
        public void Reconnect()
        {
            this.Dispose();
            this.Connect(this._ecrConfiguration);
        }

        #endregion

        #region Log Factory - Log Helpers

        void LogDebug(string logMessage, object logObject = null)
        {
            // Each helper reads Logger, so it throws while a multicast delegate is set and does
            // nothing when the logger is null.
            Logger?.Invoke(EcrSdkLogLevel.Debug, logMessage, logObject, null);
        }
        void LogInformation(string logMessage, object logObject = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Information, logMessage, logObject, null);
        }
        void LogWarning(string logMessage, object logObject = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Warning, logMessage, logObject, null);
        }
        void LogError(string logMessage, object logObject = null, Exception exception = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Error, logMessage, logObject, exception);
        }
        void LogError(string logMessage)
        {
            Logger?.Invoke(EcrSdkLogLevel.Error, logMessage, null, null);
        }
        /// <summary>
        /// A call with a message and an Exception binds to this overload rather than the
        /// three-parameter one, and a call with only a message binds to the single-parameter
        /// overload.
        /// </summary>
        void LogError(string logMessage, Exception exception = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Error, logMessage, null, exception);
        }

        protected void LogFatal(string logMessage, object logObject = null, Exception exception = null)
        {
            Logger?.Invoke(EcrSdkLogLevel.Fatal, logMessage, logObject, exception);
        }
        #endregion
    }
}
