/*
 * Builds one printable card-payment slip for this gateway and returns it in a BuildSlipResponse.
 * The transaction's card extra info is first deserialized into a TransactionResponse. If that
 * fails, the reference stays null and every row that needs it is skipped. The remaining rows are
 * emitted by Build calls made in slip order, from title and merchant block down to the approval
 * line, signature area and footer. Any exception is caught, logged and reported as a failed
 * response with its message instead of being thrown to the caller.
 */
using System;
using System.Globalization;
using System.Resources;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Printing.Slips;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    /// <summary>
    /// Slip builder for this gateway; all row, image and document helpers come from
    /// SlipBuilderBase.
    /// </summary>
    public class LorvodorEpaySlipBuilder : SlipBuilderBase
    {
        #region Constructors

        /// <summary>
        /// Passes the country code and debug flag straight to the base class without adding any
        /// state of its own.
        /// </summary>
        public LorvodorEpaySlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Always false: BuildSlip produces a single document and has no merchant-only variant.
        /// </summary>
        public override bool HasSeparateSlipForMerchant
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a transaction slip according to the provided request.
        /// </summary>
        /// <param name="request">Request holding the transaction and the slip options</param>
        /// <returns>Response holding the print document or the error message</returns>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var response = new BuildSlipResponse {Request = request};
            try
            {
                var t = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;

                // Stays null when deserialization throws, since the empty catch below swallows
                // every error; each later use of transactionResponse checks for null first.
                TransactionResponse transactionResponse = null;
                try
                {
                    transactionResponse = t.DeserializeCardExtraInfo<TransactionResponse>();
                } catch{}

                BuildSlipTitle(t);
                BuildDashRow();

                if (transactionResponse != null)
                {
                    string merchantInfo = transactionResponse.MerchantInfoString();
                    if (!string.IsNullOrEmpty(merchantInfo))
                    {
                        BuildNewLine();
                        // Splitting on the character array breaks at either '\r' or '\n', so
                        // "A\r\nB" yields "A", "" and "B", and the empty middle entry is also
                        // printed as a centered row.
                        string[] merchantInfoRows = merchantInfo.Split("\r\n".ToCharArray());
                        foreach (string row in merchantInfoRows)
                            BuildCenteredTextRow(row);
                        BuildNewLine();
                    }
                }

                if (isCopy)
                    BuildIsCopyMessage();

                // TID and MID rows follow only when the extra info was deserialized; the terminal
                // name row is always printed.
                BuildTwoColumnRow("Terminal Name", t.PaymentGatewayDeviceId);
                if (transactionResponse != null)
                {
                    BuildTwoColumnRow("TID", transactionResponse.LogicalID);
                    BuildTwoColumnRow("MID", transactionResponse.MerchantId);
                }
                BuildNewLine();

                BuildTextRow(t.CardCompanyName, FontType.Regular, RowStyle.X2, RowAlign.Left);
                // Entry mode code after the card number: "CL" for contactless, "D" for magnetic
                // stripe, and "C" for every other data source; a contactless card ending 1234
                // prints as "<CardId> CL".
                var cardEntryMode = "C";
                if (t.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                    cardEntryMode = "CL";
                else if(t.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                    cardEntryMode = "D";
                BuildTextRow(string.Format("{0} {1}", t.CardId, cardEntryMode), FontType.Regular, null, RowAlign.Left);

                // The EMV flag is a string and only the exact value "1" counts; each of the AID
                // and APN rows is printed only when its value is non-empty.
                if (transactionResponse != null && transactionResponse.IsEMVTransaction == "1")
                {
                    if (!string.IsNullOrEmpty(t.AID))
                        BuildTextRow($"AID: {t.AID}", FontType.Regular, null, RowAlign.Left);

                    if (!string.IsNullOrEmpty(transactionResponse.EMVApplicationName))
                        BuildTextRow($"APN: {transactionResponse.EMVApplicationName}", FontType.Regular, null, RowAlign.Left);
                }

                // Stays empty for transaction types other than Sale and Storno, so the left column
                // of the expiry row is then blank.
                var transactionTypeDescription = "";
                if (t.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    if (t.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                        transactionTypeDescription = PaymentGatewayTransaction.SaleContactlessCaps;
                    else
                        transactionTypeDescription = PaymentGatewayTransaction.SaleShortCaps;
                }
                else if (t.TransactionType == PaymentGatewayTransactionType.Storno)
                    transactionTypeDescription = PaymentGatewayTransaction.StornoCaps;

                BuildTwoColumnRow(transactionTypeDescription, string.Format("EXP.: {0}", t.CardExpiration));

                // The logo is added only when graphics are enabled, the card was read contactless
                // and GetContactLessLogo returned an image.
                if (enableGraphics && t.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    var contactLessLogo = GetContactLessLogo();
                    if (contactLessLogo != null)
                        BuildImage(contactLessLogo);
                }

                BuildTwoColumnRow(string.Format("{0}: {1}", PaymentGatewayTransaction.AccountingPeriodCaps, t.AccountingPeriod), string.Format("{0}: {1}", PaymentGatewayTransaction.ReceiptNumberCaps, t.TransactionId));
                BuildTwoColumnRow(string.Format("RRN: {0}", t.TransactionNumberString),  string.Format("{0}: {1}", PaymentGatewayTransaction.TransactionIdCaps, t.TransactionSequence));
                // The same DateTime feeds both columns: the date as day.month.year followed by a
                // trailing dot, and the time in 24-hour form.
                BuildTwoColumnRow(string.Format("{0}: {1:dd.MM.yyyy.}", PaymentGatewayTransaction.DateCaps, t.DateTime),  string.Format("{0}: {1:HH:mm:ss}", PaymentGatewayTransaction.TimeCaps, t.DateTime));
                BuildTextRow(string.Format("{0}: {1}", PaymentGatewayTransaction.AuthorizationCodeCaps, t.AuthorizationCode), FontType.Regular, null, RowAlign.Right);

                if (transactionResponse != null)
                {
                    // Instalment and grace period rows are skipped when the value is empty or the
                    // literal string "0".
                    if (!string.IsNullOrEmpty(transactionResponse.NumberOfInstalments) && transactionResponse.NumberOfInstalments != "0")
                        BuildTextRow(string.Format("{0}: {1}", PaymentGatewayTransaction.NumberOfInstallmentsCaps, transactionResponse.NumberOfInstalments), FontType.Regular, null, RowAlign.Right);
                    if (!string.IsNullOrEmpty(transactionResponse.GracePeriod) && transactionResponse.GracePeriod != "0")
                        BuildTextRow(string.Format("{0}: {1}", PaymentGatewayTransaction.GracePeriodDaysCaps, transactionResponse.GracePeriod), FontType.Regular, null, RowAlign.Right);
                }

                int isDCC;
                // IsDCC is a string; a value that fails to parse or is any number other than 1
                // skips the whole currency conversion block.
                if (Int32.TryParse(t.IsDCC, out isDCC) && isDCC == 1)
                {
                    BuildNewLine();
                    BuildTwoColumnRow(string.Format("{0}: {1}", PaymentGatewayTransaction.DCCStan, t.DCCStanNbr), string.Format("{0}: {1:0.00} {2}", PaymentGatewayTransaction.AmountCaps, t.Amount, t.Currency));
                    decimal rate = 0;
                    if (!string.IsNullOrEmpty(t.DccExchangeRate))
                        rate = decimal.Parse(t.DccExchangeRate, CultureInfo.InvariantCulture) / 100;
                    BuildTwoColumnRow("", string.Format("{0}: {1:f5}", PaymentGatewayTransaction.ExchangeRateCaps, rate));
                    BuildTwoColumnRow("", string.Format("{0}: {1:0.00} {2}", PaymentGatewayTransaction.TransactionAmountCaps, t.DccAmount, t.ForeignCurrency));
                    BuildNewLine();

                    // Placeholder {1} is used twice, so the foreign currency appears both in the
                    // offer and in the final choice.
                    var text1 = "I have been offered to be charged in {0} or {1}. I choose to be charged in {1} and my decision is final.";
                    var text2 = "I have chosen to use currency conversion provided by {0}.";
                    var text3 = "Exchange rate provided by {0} includes all applicable fees in accordance with banks tariff.";

                    BuildRowsWithWordWrap(string.Format(text1, t.Currency, t.ForeignCurrency), rowAlign: RowAlign.Left);
                    BuildNewLine();
                    BuildRowsWithWordWrap(string.Format(text2, t.AcquirerName), rowAlign: RowAlign.Center);
                    BuildNewLine();
                    BuildRowsWithWordWrap(string.Format(text3, t.AcquirerName), rowAlign: RowAlign.Center);
                }

                // With extra info, amounts get the label plus an underscore as prefix; a label "X"
                // gives "X_12.50". Without extra info no prefix is printed.
                var currencyLabel = "";
                if (transactionResponse != null)
                    currencyLabel = transactionResponse.CurrencyLabel + "_";

                // The bill is derived by subtracting the tip from the total: Amount 12.50 with
                // TipAmount 2.50 prints a bill of 10.00 and a tip of 2.50. A null or zero tip
                // skips both rows.
                if (t.TipAmount != null && t.TipAmount != decimal.Zero)
                {
                    BuildTwoColumnRow(PaymentGatewayTransaction.BillCaps, string.Format("{0}{1:0.00}", currencyLabel,  t.Amount - t.TipAmount));
                    BuildTwoColumnRow(PaymentGatewayTransaction.TipCaps, string.Format("{0}{1:0.00}", currencyLabel, t.TipAmount));
                    BuildNewLine();
                }

                // The total amount is always printed in double size, right-aligned, whether or not
                // a tip breakdown came before it.
                BuildTextRow(string.Format("{0}{1:0.00}", currencyLabel, t.Amount), FontType.Regular, RowStyle.X2,
                    RowAlign.Right);
                BuildNewLine();

                // Any result other than Success, including unknown codes, prints the declined
                // text.
                if(t.TransactionResult == PaymentGatewayResultCode.Success)
                    BuildCenteredTextRow(PaymentGatewayTransaction.ApprovedCaps, FontType.Regular, RowStyle.X2);
                else BuildCenteredTextRow(PaymentGatewayTransaction.DeclinedCaps, FontType.Regular, RowStyle.X2);

                BuildNewLine();

                // The signature and verification text appears only for successful sales; storno
                // and declined slips go straight to the slip text and footer.
                if (t.TransactionType == PaymentGatewayTransactionType.Sale && t.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    // The four blank lines after the signature caption leave space on the paper
                    // for the cardholder to sign.
                    if (t.RequiresSignature)
                    {
                        BuildCenteredTextRow(PaymentGatewayTransaction.ChargeMyAccountForAmount);
                        BuildCenteredTextRow(PaymentGatewayTransaction.SignatureCaps, FontType.Regular, RowStyle.X2);
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                    }
                    else
                    {
                        // Verification method "2" or "3" prints PIN authorization and "0" prints
                        // that neither PIN nor signature was required. Any other value, or missing
                        // extra info, prints only the charge line.
                        if (transactionResponse != null && (transactionResponse.CardholderVerificationMethod == "2" || transactionResponse.CardholderVerificationMethod == "3"))
                            BuildCenteredTextRow(PaymentGatewayTransaction.AuthorizedByPin);
                        else if (transactionResponse != null && transactionResponse.CardholderVerificationMethod == "0")
                            BuildCenteredTextRow(PaymentGatewayTransaction.PinSignatureNotRequiredCaps);

                        BuildCenteredTextRow(PaymentGatewayTransaction.ChargeMyAccountForAmount);
                    }
                }

                // Free slip text is framed by dash rows above and below and word-wrapped by the
                // base helper.
                if (!string.IsNullOrEmpty(t.SlipText))
                {
                    BuildNewLine();
                    BuildDashRow();
                    BuildTextWithWordWrapCommand(t.SlipText);
                    BuildDashRow();
                    BuildNewLine();
                }

                BuildDashRow();
                BuildCenteredTextRow(PaymentGatewayTransaction.PleaseRetainForPersonalRecords);
                BuildNewLine();

                #region Debug mode

                // Prints the cryptogram info and issuer application data joined by a colon, only
                // for EMV transactions that carry cryptogram info.
                if (transactionResponse != null && transactionResponse.IsEMVTransaction == "1" && transactionResponse.EMVCryptoInfoData != null)
                    BuildTextRow(string.Format("{0}:{1}", transactionResponse.EMVCryptoInfoData, transactionResponse.EMVIssuerApplicationData), FontType.Regular, null, RowAlign.Left);

                if (transactionResponse != null)
                    BuildTextRow(string.Format("RC:{0}", transactionResponse.AuthorizationReturnCode), FontType.Regular, null, RowAlign.Left);

                // The document is attached only after every row has been built; if an exception
                // occurs earlier, the response carries no document.
                response.PrintDocument = PrintDocument;

                #endregion
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                // Both catch blocks handle the exception identically: the message is stored, the
                // error is logged, and nothing is rethrown.
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            // A response is returned on every path, so callers check Success rather than catching
            // exceptions.
            return response;
        }
        #endregion
    }
}
