/*
 * Renders the slip for one card-payment gateway transaction by calling the base class's row
 * helpers in a fixed order, from title and terminal data down to the return code. Optional card
 * extra info is deserialized from the transaction first. If that data is absent or cannot be read,
 * every section that depends on it is skipped and the rest still prints. Any exception raised
 * while building is caught and reported through the response, which carries the base class's
 * PrintDocument only on success.
 */
using System;
using System.Globalization;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOnlineCashless.Models;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class LorvodorEpayOnlineCashlessSlipBuilder : SlipBuilderBase
    {
        public LorvodorEpayOnlineCashlessSlipBuilder(string countryCode, bool isDebugMode) :
            base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Declares that this builder produces no separate merchant slip.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => false;

        /// <summary>
        /// Rows appear on the slip in the order of the Build calls below, so reordering calls
        /// reorders the printed layout.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            BuildSlipResponse response = new BuildSlipResponse
            {
                Request = request
            };

            try
            {
                var paymentGatewayTransaction = request.PaymentGatewayTransaction;
                bool isCopy = request.IsCopy;
                bool enableGraphics = request.EnableGraphics;

                TransactionResponse cardExtraInfo = null;
                // Any exception here is discarded and cardExtraInfo stays null. Every later read
                // of it is guarded by a null check, so a missing or malformed extra-info payload
                // only drops optional rows.
                try
                {
                    cardExtraInfo = paymentGatewayTransaction.DeserializeCardExtraInfo<TransactionResponse>();
                }
                catch 
                {

                }

                BuildSlipTitle(paymentGatewayTransaction);

                BuildDashRow();

                if (cardExtraInfo != null)
                {
                    var merchantInfo = cardExtraInfo.MerchantInfoString();
                    if (!string.IsNullOrEmpty(merchantInfo))
                    {
                        BuildNewLine();
                        // The char array splits on '\r' and '\n' separately, so a "\r\n" pair
                        // produces an empty string between them. For example, "A\r\nB" prints "A",
                        // an empty centered row, then "B".
                        foreach (var s in merchantInfo.Split("\r\n".ToCharArray()))
                        {
                            BuildCenteredTextRow(s);
                        }
                        BuildNewLine();
                    }
                }
                
                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                BuildTwoColumnRow("Terminal Name", paymentGatewayTransaction.PaymentGatewayDeviceId);
                if (cardExtraInfo != null)
                {
                    BuildTwoColumnRow("TID", cardExtraInfo.LogicalID);
                    BuildTwoColumnRow("MID", cardExtraInfo.MerchantId);
                }
                BuildNewLine();

                BuildTextRow(paymentGatewayTransaction.CardCompanyName, rowAlign: RowAlign.Left, rowStyle: RowStyle.X2);
                // "C" is the fallback for any data source other than contactless ("CL") or
                // magnetic stripe ("D"), and it is appended after the card id.
                var entryMode = "C";
                if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.Contactless) entryMode = "CL";
                else if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe) entryMode = "D";
                BuildTextRow(string.Format("{0} {1}", paymentGatewayTransaction.CardId, entryMode), rowAlign: RowAlign.Left);
                
                // The EMV flag is a string, and only the exact value "1" counts as EMV; AID and
                // application name rows are each skipped when empty.
                if (cardExtraInfo != null && cardExtraInfo.IsEMVTransaction == "1")
                {
                    if (!string.IsNullOrEmpty(paymentGatewayTransaction.AID))
                    {
                        BuildTextRow(string.Format("AID: {0}", paymentGatewayTransaction.AID), rowAlign: RowAlign.Left);
                    }
                    if (!string.IsNullOrEmpty(cardExtraInfo.EMVApplicationName))
                    {
                        BuildTextRow(string.Format("APN: {0}", cardExtraInfo.EMVApplicationName), rowAlign: RowAlign.Left);
                    }

                }

                // Transaction types other than Sale and Storno leave the tag empty, but the row is
                // still printed with empty label and value.
                var transTypeTag = "";
                if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                    {
                        transTypeTag = PaymentGatewayTransaction.SaleContactlessCaps;
                    }
                    else
                    {
                        transTypeTag = PaymentGatewayTransaction.SaleShortCaps;
                    }
                }
                else if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Storno)
                {
                    transTypeTag = PaymentGatewayTransaction.StornoCaps;
                }
                BuildTwoColumnRow(transTypeTag, string.Empty);
                
                if (enableGraphics)
                {
                    // The contactless logo needs both graphics enabled and a contactless read; a
                    // null logo is silently skipped.
                    if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                    {
                        var contactlessLogoData = GetContactLessLogo();
                        if (contactlessLogoData != null)
                        {
                            BuildImage(contactlessLogoData);
                        }
                    }
                }

                BuildTwoColumnRow($"{PaymentGatewayTransaction.AccountingPeriodCaps}: {paymentGatewayTransaction.AccountingPeriod}",
                    $"{PaymentGatewayTransaction.ReceiptNumberCaps}: {paymentGatewayTransaction.TransactionId}");
                BuildTwoColumnRow($"{PaymentGatewayTransaction.DateCaps}: {paymentGatewayTransaction.DateTime:dd.MM.yyyy.}",
                    $"{PaymentGatewayTransaction.TimeCaps}: {paymentGatewayTransaction.DateTime:HH:mm:ss}");

                // With extra info the currency label gets an underscore suffix, so label "ABC" and
                // amount 12.5 print "ABC_12.50"; without it, just "12.50". The 0.00 format uses
                // the current culture's decimal separator.
                var currencyLabel = "";
                if (cardExtraInfo != null) currencyLabel = cardExtraInfo.CurrencyLabel + "_";
                
                // The bill/tip split appears only for a non-zero amount with a non-null, non-zero
                // tip. The bill is derived as Amount minus TipAmount: for Amount 25.00 and tip
                // 5.00 it prints bill 20.00 and tip 5.00, then the 25.00 total below.
                if (paymentGatewayTransaction.Amount != 0.00M &&
                    paymentGatewayTransaction.TipAmount != null &&
                    paymentGatewayTransaction.TipAmount != 0.00M)
                {
                    BuildTwoColumnRow(PaymentGatewayTransaction.BillCaps, $"{currencyLabel}{paymentGatewayTransaction.Amount - paymentGatewayTransaction.TipAmount:0.00}");
                    BuildTwoColumnRow(PaymentGatewayTransaction.TipCaps, $"{currencyLabel}{paymentGatewayTransaction.TipAmount:0.00}");
                    BuildNewLine();
                }
                
                // A zero amount suppresses the large total row entirely, and with it the bill/tip
                // rows above.
                if (paymentGatewayTransaction.Amount != 0.00M)
                {
                    BuildTextRow($"{currencyLabel}{paymentGatewayTransaction.Amount:0.00}", rowAlign: RowAlign.Right, rowStyle: RowStyle.X2);
                    BuildNewLine();
                }

                // Every result code other than Success is printed as declined.
                if (paymentGatewayTransaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildCenteredTextRow(PaymentGatewayTransaction.ApprovedCaps, rowStyle: RowStyle.X2);
                }
                else
                {
                    BuildCenteredTextRow(PaymentGatewayTransaction.DeclinedCaps, rowStyle: RowStyle.X2);
                }

                if (cardExtraInfo != null && cardExtraInfo.AdditionalCardInfo != null)
                {
                    BuildDashRow();
                    BuildCenteredTextRow("LORVODOR LOYALTY");
                    BuildDashRow();

                    // When this yields null, only the authorization message and return code are
                    // printed in the loyalty section.
                    var loyaltyAdditionalData = LorvodorLoyaltyAdditionalData.FromEncryptedJson(cardExtraInfo.AdditionalCardInfo);
                    if (loyaltyAdditionalData != null)
                    {
                        if (!string.IsNullOrWhiteSpace(loyaltyAdditionalData.CardType))
                        {
                            BuildTwoColumnRow("Card type", loyaltyAdditionalData.CardType);
                        }

                        if (!string.IsNullOrWhiteSpace(loyaltyAdditionalData.IssuedAtStore))
                        {
                            BuildTwoColumnRow("Issued at", loyaltyAdditionalData.IssuedAtStore);
                        }

                        if (!string.IsNullOrWhiteSpace(loyaltyAdditionalData.ActivatedAtStore))
                        {
                            BuildTwoColumnRow("Activated at", loyaltyAdditionalData.ActivatedAtStore);
                        }

                        if (!string.IsNullOrWhiteSpace(loyaltyAdditionalData.CustomerCode))
                        {
                            BuildTwoColumnRow("Customer code", loyaltyAdditionalData.CustomerCode);
                        }

                        if (!string.IsNullOrWhiteSpace(loyaltyAdditionalData.CustomerVat))
                        {
                            BuildTwoColumnRow("Customer VAT", loyaltyAdditionalData.CustomerVat);
                        }

                        if (cardExtraInfo.AccountBalance != null)
                        {
                            decimal accountBalance = 0;
                            // On a failed parse TryParse sets the out value to 0, so the balance
                            // prints 0.00. The value is treated as hundredths: "12345" becomes
                            // 123.45 and prints as "123.45_ABC". The currency label comes after
                            // the amount here, unlike the amounts above.
                            decimal.TryParse(cardExtraInfo.AccountBalance, NumberStyles.Any, CultureInfo.InvariantCulture,
                                out accountBalance);
                            accountBalance /= 100;
                            BuildTwoColumnRow("Account balance",
                                $"{accountBalance:0.00}_{cardExtraInfo.CurrencyLabel}");
                        }

                        // Return code "0" prints no message; any other value, including null,
                        // prints the message with the code in parentheses.
                        if (cardExtraInfo.AuthorizationReturnCode != "0")
                        {
                            BuildNewLine();
                            BuildCenteredTextRow($"{cardExtraInfo.AuthorizationMessage} ({cardExtraInfo.AuthorizationReturnCode})");
                        }
                    }
                    else
                    {
                        BuildCenteredTextRow($"{cardExtraInfo.AuthorizationMessage} ({cardExtraInfo.AuthorizationReturnCode})");
                    }

                    // The closing dash row of the loyalty section is added only for sales.
                    if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Sale)
                    {
                        BuildDashRow();
                    }
                }

                // The verification and charge text appears only for successful sales. Storno and
                // declined transactions skip straight to the slip text.
                if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Sale &&
                    paymentGatewayTransaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    // Signature slips get the signature label followed by four blank lines.
                    if (paymentGatewayTransaction.RequiresSignature)
                    {
                        BuildCenteredTextRow(PaymentGatewayTransaction.ChargeMyAccountForAmount);
                        BuildCenteredTextRow(PaymentGatewayTransaction.SignatureCaps, rowStyle: RowStyle.X2);
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                    }
                    else
                    {
                        // Verification method "2" or "3" prints the PIN-authorized line and "0"
                        // prints the not-required line. Other values, or no extra info, print
                        // neither, but the charge line always follows.
                        if (cardExtraInfo != null && (cardExtraInfo.CardholderVerificationMethod == "2" ||
                                                      cardExtraInfo.CardholderVerificationMethod == "3"))
                        {
                            BuildCenteredTextRow(PaymentGatewayTransaction.AuthorizedByPin);
                        }
                        else if (cardExtraInfo != null && cardExtraInfo.CardholderVerificationMethod == "0")
                        {
                            BuildCenteredTextRow(PaymentGatewayTransaction.PinSignatureNotRequiredCaps);
                        }

                        BuildCenteredTextRow(PaymentGatewayTransaction.ChargeMyAccountForAmount);
                    }
                }

                // Free slip text is word-wrapped and framed by blank lines and dash rows.
                if (!string.IsNullOrEmpty(paymentGatewayTransaction.SlipText))
                {
                    BuildNewLine();
                    BuildDashRow();
                    BuildTextWithWordWrapCommand(paymentGatewayTransaction.SlipText, rowAlign: RowAlign.Left);
                    BuildDashRow();
                    BuildNewLine();
                }

                BuildDashRow();
                BuildCenteredTextRow(PaymentGatewayTransaction.PleaseRetainForPersonalRecords);
                BuildNewLine();

                // Cryptogram info and issuer application data are joined by a colon. The row needs
                // the EMV flag "1" and non-null crypto data, while a null issuer value prints as
                // empty after the colon.
                if (cardExtraInfo != null && cardExtraInfo.IsEMVTransaction == "1" && cardExtraInfo.EMVCryptoInfoData != null)
                {
                    BuildTextRow($"{cardExtraInfo.EMVCryptoInfoData}:{cardExtraInfo.EMVIssuerApplicationData}", rowAlign: RowAlign.Left);
                }

                if (cardExtraInfo != null)
                {
                    // The return-code line closes the slip whenever extra info was read, whatever
                    // its value.
                    BuildTextRow($"RC:{cardExtraInfo.AuthorizationReturnCode}", rowAlign: RowAlign.Left);
                }

                // PrintDocument is assigned only after every row is built, so a failure partway
                // leaves it unset on the response.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException e)
            {
                // Both catch branches handle errors the same way: Success false, the exception
                // message copied, and the error logged instead of rethrown.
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

            // The response always carries the original request, set when it was created, whether
            // or not building succeeded.
            return response;
        }
    }
}
