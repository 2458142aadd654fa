// Stand-in for the messages of the mStart ECR_API library (vendor library, not served by any registry): the field
// enums, the ECR-to-POS-terminal requests (E2P) and the terminal's answers (P2E), only the members the SDK uses.
// Enum members are in the order the SDK first names them; their numeric values on the wire are the stand-in's own.
using System;

namespace ECR_API
{
    /// <summary>
    /// Plain data holders with no checks or behaviour: each request gets its terminal id, source id
    /// and sequence number through the E2PMessage constructor and its other fields through settable
    /// properties, while the terminal's answers derive from the empty P2EMessage and use nullable
    /// properties for fields that may be absent. The handler delegates take either one P2EMessage
    /// subtype or an error text.
    /// </summary>
    public delegate void P2EMessageHandler<T>(T message) where T : ECR_API.Message.P2EMessage;

    public delegate void ReceiveErrorHandler(string errorDescription);

    public delegate void ConnectionErrorHandler(string errorDescription);
}

namespace ECR_API.Message
{
    public enum TransactionTypeField
    {
        TransactionType_Authorisation,
        TransactionType_Cancellation,
        TransactionType_BalanceInquiry,
        TransactionType_MerchantTopUpBalance,
        TransactionType_MerchantWithdrawCash,
        TransactionType_Retry
    }

    public enum PrinterFlagField { PrinterFlag_NoPrinting }

    public enum AdministrativeCommandTypeField { AdministrativeCommandType_Logon, AdministrativeCommandType_Reset }

    public enum TransactionFlagField
    {
        AuthorisationCallFailure,
        CanceledByUser,
        CardIsBlocked,
        CardIsExpired,
        CardIsNotSupported,
        CardIsNotYetActivated,
        CardIsOnTheBlackList,
        ErrorInRequestFormat,
        IncorrectAmount,
        IncorrectCardNumber,
        KeyNotLoaded,
        TerminalHostCommunicationError,
        TransactionIsNotAllowed,
        TransactionRefused,
        TransactionAcceptedWithAuthorisation,
        TransactionAcceptedWithoutAuthorisation,
        CloseBatchRequired,
        LogonRequired,
        ConcatenatedVisaTicketISOData
    }

    public enum CommandResponseField { Success, Failure }

    public enum CardDataSourceResponseFiled { ContactlessEMV }

    /// <summary>A message from the ECR (the POS) to the payment terminal.</summary>
    public abstract class E2PMessage
    {
        protected E2PMessage(ushort terminalId, ushort sourceId, ushort sequenceNumber)
        {
            TerminalId = terminalId;
            SourceId = sourceId;
            SequenceNumber = sequenceNumber;
        }

        public ushort TerminalId { get; set; }
        public ushort SourceId { get; set; }
        public ushort SequenceNumber { get; set; }
    }

    /// <summary>A message from the payment terminal to the ECR.</summary>
    public abstract class P2EMessage
    {
    }
}

namespace ECR_API.Message.E2P
{
    public class AuthorisationRequest : E2PMessage
    {
        public AuthorisationRequest(ushort terminalId, ushort sourceId, ushort sequenceNumber, TransactionTypeField transactionType, PrinterFlagField printerFlag)
            : base(terminalId, sourceId, sequenceNumber)
        {
            TransactionType = transactionType;
            PrinterFlag = printerFlag;
        }

        public TransactionTypeField TransactionType { get; set; }
        public PrinterFlagField PrinterFlag { get; set; }
        public ulong? TransactionAmount1 { get; set; }
        public uint? TransactionNumber { get; set; }
        public string AuthorisationCode { get; set; }
    }

    public class AdministrativeRequest : E2PMessage
    {
        public AdministrativeRequest(ushort terminalId, ushort sourceId, ushort sequenceNumber, AdministrativeCommandTypeField commandType)
            : base(terminalId, sourceId, sequenceNumber)
        {
            CommandType = commandType;
        }

        public AdministrativeCommandTypeField CommandType { get; set; }
        public string Info { get; set; }
    }
}

namespace ECR_API.Message.P2E
{
    public class AuthorisationResponse : P2EMessage
    {
        public ushort SequenceNumber { get; set; }
        public TransactionTypeField TransactionType { get; set; }
        public TransactionFlagField TransactionFlag { get; set; }
        public string TransactionName { get; set; }
        public ulong? Amount1 { get; set; }
        public ulong? Amount2 { get; set; }
        public uint? TransactionNumber { get; set; }
        public string TransactionIdentifier { get; set; }
        public string AuthorizationCode { get; set; }
        public DateTime? TransactionDateTime { get; set; }
        public string CardNumber { get; set; }
        public string ExpirationDate { get; set; }
        public string CompanyName { get; set; }
        public string ApplicationLabel { get; set; }
        public CardDataSourceResponseFiled? CardDataSource { get; set; }
        public string TID { get; set; }
        public string AID { get; set; }
        public string CurrencySymbol { get; set; }
        public bool? SignatureRequired { get; set; }
        public string VisaTicketISOResponse { get; set; }
        public string AdditionalInformation { get; set; }
        public string MerchantName { get; set; }
        public string MerchantAddress { get; set; }
        public string DisplayMessage { get; set; }
        public string DebitCreditCardMessage { get; set; }
        public string Footer { get; set; }
    }

    public class AdministrativeResponse : P2EMessage
    {
        public AdministrativeCommandTypeField CommandType { get; set; }
        public CommandResponseField CommandResponse { get; set; }
    }

    public class Error : P2EMessage
    {
        public string DisplayMessage { get; set; }
    }

    public class BreakResponse : P2EMessage { }

    public class CardInsertEvent : P2EMessage { }

    public class CardRemovedEvent : P2EMessage { }

    public class CheckTrack2Event : P2EMessage { }

    public class EMVApplicationEvent : P2EMessage { }

    public class Hold : P2EMessage { }

    public class PINEntryEvent : P2EMessage { }

    public class TerminalStatusResponse : P2EMessage { }
}
