/*
 * Builds the customer print document for a card payment from the transaction in the request and
 * from the gateway response stored in its extra card info. BuildSlip deserializes that response
 * and reads the installment count, the response code, the PIN flag and EMV values parsed from its
 * TLV data. It then appends rows in a fixed order through the inherited SlipBuilderBase row
 * builders, which accumulate into PrintDocument. Missing or unparseable response data only drops
 * the rows that depend on it. Any exception while building is caught and reported in the response
 * instead of thrown.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Resources;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    /// <summary>
    /// Adds no fields of its own; BuildSlip takes every printed value from the request and from the
    /// deserialized gateway response.
    /// </summary>
    public class JaldavanZalsatecV2SlipBuilder : SlipBuilderBase
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the JaldavanZalsatecV2SlipBuilder.
        /// </summary>
        /// <param name="countryCode">A three-letter code from  ISO 3166-1.</param>
        /// <param name="isDebugMode">Boolean value representing whether a debug slip should be printed.</param>
        public JaldavanZalsatecV2SlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Always false for this builder, so BuildSlip returns one document with no separate
        /// merchant variant.
        /// </summary>
        public override bool HasSeparateSlipForMerchant
        {
            get { return false; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a response that echoes the request. Success is true only when every row was
        /// appended without an exception, and in that case PrintDocument holds the built slip.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var response = new BuildSlipResponse { Request = request };

            try
            {
                var paymentGatewayTransaction = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var printAsGraphics = request.EnableGraphics;
                var printerConfigurationType = request.PrinterConfigurationType;

                // Each EMV field starts empty, so a missing response, a missing tag or a TLV parse
                // failure just suppresses the rows that test these values later.
                var aid = String.Empty;
                String applicationPreferredName = "";
                String paymentTypeIndicatorSummary = "";
                var cvmResults = String.Empty;
                var hextvr = String.Empty;
                var hextsi = String.Empty;
                var ARQC = String.Empty;
                var arqCryptoClass = String.Empty;

                // Stays null unless the response holds a positive integer count; "0", "abc" or
                // null all leave it null, and no installments row is printed.
                int? numberOfKrediInstallments = null;

                // The result may be null, so every later use of zalsatecResponse checks for that
                // first.
                var zalsatecResponse = paymentGatewayTransaction.DeserializeCardExtraInfo<ZalsatecResponse>();
                if (zalsatecResponse != null)
                {
                    int numberOfInstallments;
                    if (int.TryParse(zalsatecResponse.InstallmentsNumber, out numberOfInstallments) && numberOfInstallments > 0)
                    {
                        numberOfKrediInstallments = numberOfInstallments;
                    }

                    // This inner try keeps a malformed EMVData string from aborting the slip. The
                    // error is traced, and any EMV value not yet assigned stays empty.
                    try
                    {
                        var tlvs = Tlv.ParseTlv(zalsatecResponse.EMVData);
                        if (tlvs.Count > 0)
                        {
                            // The application identifier comes from tag 9F06 and falls back to tag
                            // 84 when 9F06 is absent. For every tag, only the first match in the
                            // parsed list is used.
                            var tlv_application_identifier = tlvs.FirstOrDefault(x => x.HexTag == "9F06");
                            if (tlv_application_identifier == null)
                                tlv_application_identifier = tlvs.FirstOrDefault(x => x.HexTag == "84");
                            var tlv_applicationPreferredName = tlvs.FirstOrDefault(x => x.HexTag == "9F12");
                            var tlv_cardholderVerificationMethodResults = tlvs.FirstOrDefault(x => x.HexTag == "9F34");
                            var tlv_terminaVerificationResults = tlvs.FirstOrDefault(x => x.HexTag == "95");
                            var tlv_transactionStateInformation = tlvs.FirstOrDefault(x => x.HexTag == "9B");
                            var tlv_ARQC = tlvs.FirstOrDefault(x => x.HexTag == "9F26");
                            var tlv_cryptoInformationData = tlvs.FirstOrDefault(x => x.HexTag == "9F27");
                            if (tlv_application_identifier != null)
                                aid = tlv_application_identifier.HexValue;
                            if (tlv_applicationPreferredName != null)
                                applicationPreferredName = tlv_applicationPreferredName.StringValue;
                            if (tlv_terminaVerificationResults != null)
                                hextvr = tlv_terminaVerificationResults.HexValue;
                            if (tlv_cardholderVerificationMethodResults != null)
                                cvmResults = tlv_cardholderVerificationMethodResults.HexValue;
                            if (tlv_transactionStateInformation != null)
                                hextsi = tlv_transactionStateInformation.HexValue;
                            if (tlv_ARQC != null)
                                ARQC = tlv_ARQC.HexValue;
                            if (tlv_cryptoInformationData != null)
                                arqCryptoClass = tlv_cryptoInformationData.HexValue;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("Error parsing Jaldavan EMV data: {0}", ex));
                    }
                }

                string transactionCaption = String.Empty;
                // Only Sale and Storno get a caption; any other type prints an empty double-height
                // caption row further down.
                switch (paymentGatewayTransaction.TransactionType)
                {
                    case PaymentGatewayTransactionType.Sale:
                        transactionCaption = PaymentGatewayTransaction.SaleShortCaps;
                        break;
                    case PaymentGatewayTransactionType.Storno:
                        transactionCaption = PaymentGatewayTransaction.SaleCancellationCaps;
                        break;
                }

                // Entry mode becomes a short marker next to the card company name: (CL) for
                // contactless, (C) for chip and (D) for magnetic stripe. Any other source leaves
                // the right column blank.
                if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    paymentTypeIndicatorSummary = "(CL)";
                }
                else if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.SmartCard)
                {
                    paymentTypeIndicatorSummary = "(C)";
                }
                else if (paymentGatewayTransaction.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    paymentTypeIndicatorSummary = "(D)";
                }

                // Title
                BuildSlipTitle(paymentGatewayTransaction);

                // --
                BuildDashRow();

                // Is Copy Message
                if (isCopy) BuildIsCopyMessage();

                // Rows from here on are appended in print order, so moving a call moves the row on
                // paper.
                BuildTwoColumnRow("TID", paymentGatewayTransaction.PaymentGatewayDeviceId);
                BuildTwoColumnRow("MID", paymentGatewayTransaction.ActId);
                // Card info row
                BuildTwoColumnRow(paymentGatewayTransaction.CardCompanyName, paymentTypeIndicatorSummary);

                // The AID/APN row appears when either value is present, and a missing one still
                // prints its label. For example, a name with no AID gives "AID " on the left.
                if (!string.IsNullOrEmpty(aid) || !string.IsNullOrEmpty(applicationPreferredName))
                {
                    BuildTwoColumnRow(string.Format("AID {0}", aid), string.Format("APN {0}", applicationPreferredName));
                }

                if (!String.IsNullOrEmpty(hextvr) || !String.IsNullOrEmpty(hextsi))
                {
                    // Unlike the AID row, each TVR/TSI label is dropped when its value is empty,
                    // so a TSI on its own prints with a blank left column.
                    BuildTwoColumnRow(string.IsNullOrEmpty(hextvr) ? "" : string.Format("TVR {0}", hextvr), string.IsNullOrEmpty(hextsi) ? "" : string.Format("TSI {0}", hextsi));
                }

                // The expiry date is never printed; the ValidUntil caption is always followed by
                // the fixed mask.
                BuildTwoColumnRow(paymentGatewayTransaction.MaskedCardId, PaymentGatewayTransaction.ValidUntil + " **/**");

                var contactLessLogo = GetContactLessLogo();

                // The logo needs both graphics mode and a non-null logo from the base class;
                // CardDataSource is not consulted here.
                if (printAsGraphics && contactLessLogo != null)
                {
                    BuildImage(contactLessLogo);
                }

                // Transaction caption
                BuildTextRow(transactionCaption, FontType.Regular, RowStyle.X2);

                // Accounting period & Transaction number
                BuildTwoColumnRow(
                    String.Format("{0} {1}", PaymentGatewayTransaction.AccountingPeriod, paymentGatewayTransaction.AccountingPeriod),
                    String.Format("{0} {1}", PaymentGatewayTransaction.ReceiptNumber, paymentGatewayTransaction.TransactionNumberString));

                // Date
                BuildTextRow(String.Format("{0}: {1}", PaymentGatewayTransaction.Date_Time, paymentGatewayTransaction.DateTime));

                // When no gateway response was deserialized, the sequence value is null and the
                // left cell shows the caption followed by a trailing space.
                BuildTwoColumnRowSplittableCommand(
                    String.Format("{0} {1}", PaymentGatewayTransaction.TransactionSequenceFull, zalsatecResponse != null ? zalsatecResponse.SPDHSequanceNumber : null),
                    String.Format("{0} {1}", PaymentGatewayTransaction.AuthorizationCode, paymentGatewayTransaction.AuthorizationCode));
                if (numberOfKrediInstallments != null && numberOfKrediInstallments != 0)
                {
                    BuildTextRow(string.Format("{0}: {1}", PaymentGatewayTransaction.NumberOfInstallments, numberOfKrediInstallments));    
                    
                }

                // The raw response code row is added only when a response exists and its code is
                // non-empty.
                if (zalsatecResponse != null && !zalsatecResponse.FullReponseCode.IsNullOrEmpty()) {
                    BuildTextRow(string.Format("RESP {0}", zalsatecResponse.FullReponseCode));
                }
                
                if (!String.IsNullOrEmpty(paymentGatewayTransaction.TransactionDisclaimer))
                {
                    BuildNewLine();

                    var transactionDisclaimer = paymentGatewayTransaction.TransactionDisclaimer.Trim();
                    // Disclaimers longer than 20 characters after trimming print at normal size.
                    // Shorter ones, such as "DECLINED" with 8 characters, print in the X2 style.
                    if (transactionDisclaimer.Length > 20)
                    {
                        BuildTextRow(transactionDisclaimer);
                    }
                    else
                    {
                        BuildTextRow(transactionDisclaimer, FontType.Regular, RowStyle.X2);
                    }

                    BuildNewLine();
                }

                // A DCC amount above zero together with a note replaces the normal amount block;
                // BuildAmount in the else branch runs only when this condition fails.
                if (paymentGatewayTransaction.DccAmount > 0 && !paymentGatewayTransaction.DccNote.IsNullOrEmpty())
                {
                    BuildNewLine();

                    if (!paymentGatewayTransaction.DccNote.IsNullOrEmpty())
                    {
                        var splitRows = paymentGatewayTransaction.DccNote.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

                        // A note that already contains line breaks is printed line by line as
                        // given, with each line word-wrapped on its own.
                        if (splitRows != null && splitRows.Length > 1)
                        {
                            foreach (var splitRow in splitRows)
                            {
                                BuildRowsWithWordWrap(splitRow);
                            }
                        }
                        else
                        {
                            var dccNote = paymentGatewayTransaction.DccNote;

                            // A single-line note is searched for the three tags, matching
                            // case-insensitively through ToUpper, and the text between them is
                            // printed under each tag. For "Amount in local currency: 100.00 HRK
                            // Amount in transaction currency: 13.27 EUR Exchange rate 7.5345",
                            // this prints the first uppercase tag, "100.00 HRK", the second tag,
                            // "13.27 EUR", and then the remainder from "Exchange rate" onward.
                            try
                            {
                                String amountLocalCurrencyTag = "AMOUNT IN LOCAL CURRENCY:";
                                String amountTransactionCurrencyTag = "AMOUNT IN TRANSACTION CURRENCY:";
                                String exchangeRateTag = "EXCHANGE RATE";

                                int amountLocalCurrencyIndex = dccNote.ToUpper().IndexOf(amountLocalCurrencyTag);
                                int amountTransactionCurrencyIndex = dccNote.ToUpper().IndexOf(amountTransactionCurrencyTag);
                                int exchangeRateIndex = dccNote.ToUpper().IndexOf(exchangeRateTag);

                                // All three tags must be found. If they occur in a different
                                // order, a Substring length goes negative and throws before any
                                // row is written, so the catch leaves dccNote whole.
                                if (amountLocalCurrencyIndex >= 0 && amountTransactionCurrencyIndex >= 0 && exchangeRateIndex >= 0)
                                {
                                    var amountLocalCurrency = dccNote.Substring(amountLocalCurrencyIndex + amountLocalCurrencyTag.Length, amountTransactionCurrencyIndex - (amountLocalCurrencyIndex + amountLocalCurrencyTag.Length));
                                    var amountTransactionCurrency = dccNote.Substring(amountTransactionCurrencyIndex + amountTransactionCurrencyTag.Length, exchangeRateIndex - (amountTransactionCurrencyIndex + amountTransactionCurrencyTag.Length));

                                    BuildRowsWithWordWrap(amountLocalCurrencyTag);
                                    BuildRowsWithWordWrap(amountLocalCurrency.Trim());
                                    BuildRowsWithWordWrap(amountTransactionCurrencyTag);
                                    BuildRowsWithWordWrap(amountTransactionCurrency.Trim());

                                    // Cutting everything before the exchange-rate tag keeps the
                                    // final print below from repeating the two amounts already
                                    // written.
                                    dccNote = dccNote.Remove(0, exchangeRateIndex);
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("PrintJaldavanZalsatecV2Slip ERROR: " + ex.ToString());
                            }

                            

                            // Prints either the exchange-rate remainder or, when the tags were not
                            // all found or parsing threw, the whole original note.
                            BuildRowsWithWordWrap(dccNote);
                        }
                    }
                }
                else
                {
                    // Amount
                    BuildAmount(paymentGatewayTransaction, false);
                }

                // Signature
                if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Sale && paymentGatewayTransaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    // Signature and consent lines appear only on successful sales, never on Storno
                    // or on failed transactions.
                    BuildNewLine();
                    
                    // A required signature takes precedence over the PIN flag; when neither
                    // applies, only the consent line below is printed.
                    if (paymentGatewayTransaction.RequiresSignature)
                    {
                        BuildSlipSignatureRequired(printerConfigurationType);
                    }
                    // If pin was used on terminal, don't print the signature request
                    else if (zalsatecResponse != null && zalsatecResponse.PINFlag == "1")
                    {
                        BuildCenteredTextRow(PaymentGatewayTransaction.AuthorizedByPin, FontType.Regular, RowStyle.X2);
                    }

                    // The account-charge consent line is printed for every successful sale,
                    // whichever verification line came before it.
                    BuildCenteredTextRow(PaymentGatewayTransaction.ChargeMyAccountForAmount);
                }

                BuildNewLine();

                BuildDashRow();

                // Text
                BuildCenteredTextRow(PaymentGatewayTransaction.PleaseSaveReceipt);
                BuildCenteredTextRow("Jaldavan Card Club d.o.o.");
                BuildCenteredTextRow("www.erstecardclub.hr");

                // The cryptogram row is shown only when tag 9F26 was found. A missing 9F27 leaves
                // empty parentheses, as in "ARQC () 1A2B".
                if (!string.IsNullOrEmpty(ARQC))
                {
                    BuildTextRow(string.Format("ARQC ({0}) {1}", arqCryptoClass, ARQC));
                }

                // Dash
                BuildDashRow();

                // PrintDocument holds every row the Build calls above appended.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException exc)
            {
                // The SDK-specific catch must come before the general one, because C# rejects a
                // general catch placed ahead of a more specific type. Both branches report the
                // message and leave PrintDocument unassigned on the response.
                response.Success = false;
                response.ErrorMessage = exc.Message;
                LogError(exc.Message, exc);
            }
            catch (Exception exc)
            {
                response.Success = false;
                response.ErrorMessage = exc.Message;
                LogError(exc.Message, exc);
            }

            return response;
        }

        #endregion
    }
}
