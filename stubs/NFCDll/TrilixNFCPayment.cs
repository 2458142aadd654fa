// Stand-in for NFCDll.TrilixNFCPayment (Trilix NFC reader library for EasyPass cards, not served by any registry): only
// the member the SDK's TrilixNfcPaymentGateway calls. pay(amount in cents) does the reader's part plainly: it answers
// "DA" (paid) or "NE" (refused). Rule: an amount of zero or less, or one whose cents are 99, is refused.
namespace NFCDll
{
    public class TrilixNFCPayment
    {
        public string pay(int amount)
        {
            return amount <= 0 || amount % 100 == 99 ? "NE" : "DA";
        }
    }
}
