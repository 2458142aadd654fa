using Lorvodor.Ecr.Payments.Sdk.Attributes;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging
{
    public class BalanceInquiryRequest
    {
		//● 1 napunjena na početku svake poruke (precedeno znakom ',') 
		//služi za identifikaciju EPAYNET terminala
		[EcrField(Ordinal = 1)]
		public string TerminalName { get; set; }


		//● 2 broj 102 
		[EcrField(Ordinal = 2)]
		public string RequestIdentifier { get; set; }


		//● 4 string od 2 slova koji predstavlja jezik na kojem je prikazan tekst na terminalu
		[EcrField(Ordinal = 4)]
		public string Language { get; set; }


		//● 5 Ključ za dekripciju događaja
		[EcrField(Ordinal = 5)]
		public string EventEncryptionKey { get; set; }


		public BalanceInquiryRequest()
		{
			RequestIdentifier = "102";
			Language = "HR";
		}
	}
}
