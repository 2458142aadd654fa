// Stand-in for the SIX.TimApi.Constants enums (SIX TIM API, not served by any registry): the members the SDK's
// SixPaymentsPaymentV2Gateway names, plus the status names its SCO message dictionaries (Messaging/TransactionStatus,
// CardReaderStatuses) look up by name. Values follow the order of first mention.
namespace SIX.TimApi.Constants
{
    public enum TransactionType { Purchase, Reversal }

    public enum TransactionStatus
    {
        Idle, ReadingCardData, TypingPin, TypingCardNumber, SlipsSigning, AwaitingOnlineDecision, ShuttingDownEcr,
        EnterTip, PinEntry, Processing, ReadingCard, Unknown, WaitForCard, WaitForProceed
    }

    public enum CardReaderStatus
    {
        Insert, Swipe, NotRead, Manual, TapContactless,
        CardEjected, CardInserted, CardSwiped, CardReaderEmpty, CardPresented
    }

    public enum ResultCode { Ok, RefusedByUserContinueTransaction, Timeout, CommunicationError, DeclinedGeneric }

    public enum PosEntryMode { MagneticStripe, Manual, ContactlessMagneticStripe }

    public enum ConnectionMode { OnFixIp }

    public enum Guides { Retail, Banking }
}
