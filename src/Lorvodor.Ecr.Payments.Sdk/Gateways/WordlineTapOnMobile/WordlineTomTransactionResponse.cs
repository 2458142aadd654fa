/*
 * Models a card transaction result from the Wordline Tap On Mobile gateway, including its receipt.
 * The receipt carries both pre-formatted client and merchant text and a structured form with card,
 * EMV, shop and receipt-target details. The only behaviour is ShouldPrintElement on the structured
 * receipt, which uses the client or merchant target lists to decide which receipt elements to
 * print.
 */
using System;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.WordlineTapOnMobile
{
    /// <summary>
    /// Top-level result of one transaction; the receipt is nested under receipt.
    /// </summary>
    public class WordlineTomTransactionResponse {
        public string cardDataInput { get; set; }
        public string cardholderVerificationMethod { get; set; }
        public string merchantIdentifier { get; set; }
        public Receipt receipt { get; set; }
        public string terminalIdentifier { get; set; }
        public string terminalIdentifierLong { get; set; }
        public string actionCode { get; set; }
        public string applicationIdentifier { get; set; }
        public string applicationLabel { get; set; }
        /// <summary>
        /// Nullable, so an absent amount stays null instead of becoming zero; tipAmount works the
        /// same way.
        /// </summary>
        public int? authorizedAmount { get; set; }
        public string brandName { get; set; }
        public string currency { get; set; }
        public string customerLanguage { get; set; }
        public string errorCondition { get; set; }
        public string paymentSolutionReference { get; set; }
        public string result { get; set; }
        public DateTime timestamp { get; set; }
        public int? tipAmount { get; set; }
        public string remark { get; set; }
        public string reference { get; set; }
    }

    /// <summary>
    /// Holds two views of one receipt: ready-made text per recipient and the structured data in
    /// json.
    /// </summary>
    public class Receipt {
        public Formatted formatted { get; set; }
        public Json json { get; set; }
    }

    public class Formatted {
        public string client { get; set; }
        public string merchant { get; set; }
    }

    /// <summary>
    /// Structured receipt content, with the element filter that decides what goes on each printed
    /// copy.
    /// </summary>
    public class Json {
        public string acquirerIdentifier { get; set; }
        public string entryMode { get; set; }
        public Additionaldata additionalData { get; set; }
        public int? amount { get; set; }
        public string applicationIdentifier { get; set; }
        public string authorizationCode { get; set; }
        public string brandName { get; set; }
        public string cardDataInput { get; set; }
        public string cardExpiration { get; set; }
        public string cardholderVerificationMethod { get; set; }
        public string currency { get; set; }
        public bool duplicate { get; set; }
        public bool legalIdentificationRequired { get; set; }
        public string maskedPan { get; set; }
        public string operatorIdentifier { get; set; }
        public string paymentSolutionReference { get; set; }
        public Receipttargets receiptTargets { get; set; }
        public Shopinfo shopInfo { get; set; }
        public string terminalIdentifier { get; set; }
        public DateTime timestamp { get; set; }
        /// <summary>
        /// Unlike the top-level tipAmount, this one is non-nullable and cannot hold null.
        /// </summary>
        public int tipAmount { get; set; }

        /// <summary>
        /// Returns whether elementName belongs on the merchant copy (isForMerchant true) or the
        /// client copy, using that side's item list from receiptTargets.
        /// </summary>
        public bool ShouldPrintElement(string elementName, bool isForMerchant)
        {
            // Stays null whenever the list for the requested side is missing. A missing merchant
            // side does not fall back to the client list.
            string[] items = null;
            if (receiptTargets != null)
            {
                if (isForMerchant)
                {
                    if (receiptTargets.merchant != null)
                    {
                        items = receiptTargets.merchant.items;
                    }
                }
                else if (receiptTargets.client != null)
                {
                    items = receiptTargets.client.items;
                }
            }

            // No data for printing - print anyway
            if(items == null) { return true; }

            // Case-sensitive exact match: with items ["maskedPan"], "maskedPan" gives true and
            // "maskedpan" gives false. An empty array rejects every element.
            if(items.Contains(elementName)) { return true; }
            
            return false;
        }
    }

    /// <summary>
    /// Data exchanged between Tap On Mobile and card readers.
    /// </summary>
    public class Additionaldata
    {
        public string transactionType { get; set;}

        public string transactionStatus { get;set; }

        /// <summary>
        /// EMV purchase tag 9F26.
        /// </summary>
        public string applicationCryptogram { get; set;}

        /// <summary>
        /// EMV purchase tag 9F27
        /// </summary>
        public string cid { get; set;}
    }

    /// <summary>
    /// Per-recipient lists naming the receipt elements to print; read by ShouldPrintElement.
    /// </summary>
    public class Receipttargets {
        public Client client { get; set;}
        public Merchant merchant { get; set; }
    }

    /// <summary>
    /// Client and Merchant have the same shape but are separate types.
    /// </summary>
    public class Client {
        public string description { get; set; }
        public string[] items { get; set; }
    }

    public class Merchant {
        public string description { get; set; }
        public string[] items { get; set; }
    }

    /// <summary>
    /// Shop details as carried on the receipt.
    /// </summary>
    public class Shopinfo {
        public string address { get; set; }
        public string name { get; set; }
        public string zipCode { get; set; }
        public string city { get; set; }
        public string country { get; set; }
    }
}
