/*
 * Builds the customer payment slip for a soft POS card transaction from the transaction carried in
 * a build-slip request. BuildSlip first tries to read gateway-specific details from the
 * transaction's card extra info, then emits rows in slip order: a header, card data, references,
 * an optional currency-conversion block, amounts, the result, a cardholder verification line, free
 * slip text and a response code. Rows that depend on those gateway details are skipped when they
 * could not be read. Any exception is turned into an unsuccessful response with its message
 * instead of being rethrown.
 */
using System;
using System.Globalization;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorSoftPOS;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    /// <summary>
    /// Slip layout for the soft POS gateway; the row and document helpers it calls come from
    /// SlipBuilderBase.
    /// </summary>
    public class LorvodorSoftPOSSlipBuilder : SlipBuilderBase
    {
        /// <summary>
        /// Adds no state of its own and passes the country code and debug flag straight to the base
        /// builder.
        /// </summary>
        public LorvodorSoftPOSSlipBuilder(string countryCode, bool isDebugMode)
            : base(countryCode, isDebugMode)
        {

        }

        /// <summary>
        /// Always false, so one slip is built and no separate merchant variant is produced.
        /// </summary>
        public override bool HasSeparateSlipForMerchant
        {
            get { return false; }
        }

        /// <summary>
        /// Returns a response that always carries the original request; PrintDocument and Success =
        /// true are set only if every row is built without an exception.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var response = new BuildSlipResponse
            {
                Request = request
            };

            try
            {
                var transaction = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;
                var printerConfigurationType = request.PrinterConfigurationType;

                // Stays null when the card extra info is empty or cannot be deserialized, and
                // every later block guarded by it is then left off the slip.
                LorvodorSoftPOSTransactionResponse softPosResponse = null;

                if (!string.IsNullOrEmpty(transaction.CardExtraInfo))
                {
                    // A deserialization failure is swallowed on purpose, so a malformed extra-info
                    // payload still yields a slip, just without the gateway-specific rows.
                    try
                    {
                        softPosResponse = transaction.DeserializeCardExtraInfo<LorvodorSoftPOSTransactionResponse>();
                    }
                    catch { }
                }

                if (isCopy)
                {
                    // Written first so the copy marker heads the slip.
                    BuildIsCopyMessage();
                }

                string terminalName = null;

                // TerminalId is nullable; when it has no value the Terminal Name row gets a null
                // value.
                if (transaction.TerminalId != null)
                {
                    var terminalId = transaction.TerminalId.Value;
                    terminalName = terminalId.ToString();
                }

                BuildTwoColumnRow("Terminal Name", terminalName);

                // TID and MID rows appear only when the gateway response was read; MID falls back
                // to an empty string if the nested custom data is absent.
                if (softPosResponse != null)
                {
                    BuildTwoColumnRow("Terminal ID/TID", transaction.PaymentGatewayDeviceId);

                    var mid = string.Empty;

                    if (softPosResponse.TransRespDataObject != null &&
                        softPosResponse.TransRespDataObject != null &&
                        softPosResponse.TransRespDataObject.CustomDataObject != null)
                    {
                        mid = softPosResponse.TransRespDataObject.CustomDataObject.Mid;
                    }

                    BuildTwoColumnRow("Merchant ID/MID", mid);
                }

                BuildNewLine();

                BuildTextRow(transaction.CardCompanyName, FontType.Regular, RowStyle.X2, RowAlign.Left);

                // Contactless maps to "CL", magnetic stripe to "D", and every other card data
                // source, including any value added later, prints "C" after the PAN.
                string cardDataSource = "C";

                if (transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    cardDataSource = "CL";
                }
                else if (transaction.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    cardDataSource = "D";
                }

                BuildTextRow($"{transaction.EncryptedPAN} {cardDataSource}", FontType.Regular, null, RowAlign.Left);

                // AID is printed only for EMV transactions from a readable gateway response and
                // only when it is non-empty.
                if (softPosResponse != null && softPosResponse.IsEMVTransaction)
                {
                    if (!string.IsNullOrEmpty(transaction.AID))
                    {
                        BuildTextRow($"AID: {transaction.AID}", FontType.Regular, null, RowAlign.Left);
                    }

                    string applicationName = null;

                    if (!string.IsNullOrEmpty(applicationName))
                    {
                        BuildTextRow($"APN: {applicationName}", FontType.Regular, null, RowAlign.Left);
                    }
                }

                // Sale uses the contactless or short label depending on card data source, Storno
                // has its own label, and any other transaction type leaves the left column blank
                // beside the fixed masked expiry.
                string transactionTypeName = "";

                if (transaction.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    if (transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                    {
                        transactionTypeName = Resources.PaymentGatewayTransaction.SaleContactlessCaps;
                    }
                    else
                    {
                        transactionTypeName = Resources.PaymentGatewayTransaction.SaleShortCaps;
                    }
                }
                else if (transaction.TransactionType == PaymentGatewayTransactionType.Storno)
                {
                    transactionTypeName = Resources.PaymentGatewayTransaction.StornoCaps;
                }

                BuildTwoColumnRow(transactionTypeName, $"EXP.: **/**");

                // The contactless logo needs both graphics enabled in the request and a
                // contactless read; a null logo is skipped, not an error.
                if (enableGraphics && transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    var contactLessImage = GetContactLessLogo();

                    if (contactLessImage != null)
                    {
                        BuildImage(contactLessImage);
                    }
                }

                // SRRN comes from the gateway's public data; if it is missing the row still
                // prints, as "SRRN: " with nothing after it.
                string srrn = null;

                if (softPosResponse != null && softPosResponse.TransRespDataObject != null &&
                    softPosResponse.TransRespDataObject.PublicData != null)
                {
                    srrn = softPosResponse.TransRespDataObject.PublicData.ReferNo;
                }

                // The date pattern ends with a literal dot, so a slip shows day, month, year and a
                // trailing period; time is 24-hour.
                BuildTwoColumnRow($"{Resources.PaymentGatewayTransaction.DateCaps}: {transaction.DateTime:dd.MM.yyyy.}",
                    $"{Resources.PaymentGatewayTransaction.TimeCaps}: {transaction.DateTime:HH:mm:ss}");

                BuildTextRow($"{Resources.PaymentGatewayTransaction.AccountingPeriodCaps}: {transaction.AccountingPeriod}",
                    FontType.Regular, null, RowAlign.Left);

                BuildTextRow($"{Resources.PaymentGatewayTransaction.ReceiptNumberCaps}: {transaction.TransactionId}",
                    FontType.Regular, null, RowAlign.Left);

                BuildTextRow($"RRN: {transaction.TransactionNumberString}", FontType.Regular, null,
                    RowAlign.Left);

                BuildTextRow($"{Resources.PaymentGatewayTransaction.TransactionIdCapsShort}: " +
                             $"{transaction.TransactionSequence}", FontType.Regular, null, RowAlign.Left);

                BuildTextRow($"SRRN: {srrn}", FontType.Regular, null, RowAlign.Left);

                BuildTextRow($"{Resources.PaymentGatewayTransaction.AuthorizationCodeCaps}: {transaction.AuthorizationCode}",
                    FontType.Regular, null, RowAlign.Left);

                // TryParse leaves isDcc at 0 when IsDCC is null, empty or not a number, so the
                // conversion block appears only for a value that parses to exactly 1.
                int isDcc;
                int.TryParse(transaction.IsDCC, out isDcc);

                if (isDcc == 1)
                {
                    BuildNewLine();

                    BuildTwoColumnRow($"{Resources.PaymentGatewayTransaction.DCCStan}: {transaction.DCCStanNbr}",
                        $"{Resources.PaymentGatewayTransaction.AmountCaps}: {transaction.Amount:0.00} {transaction.Currency}");

                    // The raw rate is parsed with the invariant culture and divided by 100, so
                    // "12345" becomes 123.45 and prints as 123.45000 with five decimals; a
                    // non-numeric rate throws here and the whole build fails through the outer
                    // catch.
                    decimal exchangeRate = 0;

                    if (!string.IsNullOrEmpty(transaction.DccExchangeRate))
                    {
                        exchangeRate = decimal.Parse(transaction.DccExchangeRate, CultureInfo.InvariantCulture) / 100;
                    }

                    BuildTwoColumnRow("", $"{Resources.PaymentGatewayTransaction.ExchangeRateCaps}: {exchangeRate:f5}");

                    BuildTwoColumnRow("",
                        $"{Resources.PaymentGatewayTransaction.TransactionAmountCaps}: {transaction.DccAmount:0.00} {transaction.ForeignCurrency}");

                    BuildNewLine();

                    // In the first sentence {0} is the local currency and {1} the foreign one, so
                    // the cardholder is shown choosing the foreign currency.
                    var transactionCurrencyTextTemplate = "I have been offered to be charged in {0} or {1}. " +
                                                          "I choose to be charged in {1} and my decision is final.";

                    var chosenCurrencyTextTemplate = "I have chosen to use currency conversion provided by {0}.";

                    var acquirerCustomTextTemplate = "Exchange rate provided by {0} includes all applicable fees in " +
                                                     "accordance with banks tariff.";

                    BuildRowsWithWordWrap(string.Format(transactionCurrencyTextTemplate, transaction.Currency,
                            transaction.ForeignCurrency), RowAlign.Left);

                    BuildNewLine();

                    BuildRowsWithWordWrap(string.Format(chosenCurrencyTextTemplate, transaction.AcquirerName),
                        RowAlign.Center);

                    BuildNewLine();

                    BuildRowsWithWordWrap(string.Format(acquirerCustomTextTemplate, transaction.AcquirerName),
                        RowAlign.Center);
                }

                // Amount strings are the currency code followed by an underscore, for example a
                // currency "EUR" and amount 25 give "EUR_25.00".
                var currencyNameShort = transaction.Currency + "_";

                // A null or zero tip skips the breakdown; otherwise the bill line is Amount minus
                // TipAmount, so Amount 25.00 with tip 5.00 prints a bill of 20.00, a tip of 5.00
                // and then the total of 25.00 below.
                if (transaction.TipAmount != null && transaction.TipAmount != decimal.Zero)
                {
                    BuildTwoColumnRow($"{Resources.PaymentGatewayTransaction.BillCaps}",
                        $"{currencyNameShort}{transaction.Amount - transaction.TipAmount:0.00}");

                    BuildTwoColumnRow($"{Resources.PaymentGatewayTransaction.TipCaps}",
                        $"{currencyNameShort}{transaction.TipAmount:0.00}");

                    BuildNewLine();
                }

                // Total is printed double-size and right-aligned, always the full Amount including
                // any tip.
                BuildTextRow($"{currencyNameShort}{transaction.Amount:0.00}", FontType.Regular, RowStyle.X2,
                    RowAlign.Right);

                BuildNewLine();

                // Any result other than Success, not only an explicit decline, prints the declined
                // label.
                if (transaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildTextRow(Resources.PaymentGatewayTransaction.ApprovedCaps, FontType.Regular, RowStyle.X2,
                        RowAlign.Center);
                }
                else
                {
                    BuildTextRow(Resources.PaymentGatewayTransaction.DeclinedCaps, FontType.Regular, RowStyle.X2,
                        RowAlign.Center);
                }

                BuildNewLine();

                // Verification lines are printed only for approved sales; approved Storno and
                // every declined slip skip straight to the slip text.
                if (transaction.TransactionType == PaymentGatewayTransactionType.Sale &&
                    transaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    // A signature request takes precedence over the PIN text, and the four blank
                    // lines leave room to sign.
                    if (transaction.RequiresSignature)
                    {
                        BuildTextRow(Resources.PaymentGatewayTransaction.ChargeMyAccountForAmount, FontType.Regular, null,
                            RowAlign.Center);

                        BuildTextRow(Resources.PaymentGatewayTransaction.SignatureCaps, FontType.Regular, RowStyle.X2,
                            RowAlign.Center);

                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                        BuildNewLine();
                    }
                    else
                    {
                        // Cardholder verification codes "2" and "3" print the PIN-authorized text
                        // and "0" prints the no-PIN-no-signature text, but only when the gateway
                        // response was read; other codes print just the charge line.
                        if (softPosResponse != null &&
                            (transaction.CardholderVerificationMethod == "2" || transaction.CardholderVerificationMethod == "3"))
                        {
                            BuildTextRow(Resources.PaymentGatewayTransaction.AuthorizedByPin, FontType.Regular, null,
                                RowAlign.Center);
                        }
                        else if (softPosResponse != null && transaction.CardholderVerificationMethod == "0")
                        {
                            BuildTextRow(Resources.PaymentGatewayTransaction.PinSignatureNotRequiredCaps, FontType.Regular, null,
                                RowAlign.Center);
                        }

                        BuildTextRow(Resources.PaymentGatewayTransaction.ChargeMyAccountForAmount, FontType.Regular, null,
                            RowAlign.Center);
                    }
                }

                // Free-form slip text is boxed between dash rows and word-wrapped; when empty the
                // closing dash row below still separates the footer.
                if (!string.IsNullOrEmpty(transaction.SlipText))
                {
                    BuildNewLine();
                    BuildDashRow();

                    BuildTextWithWordWrapCommand(transaction.SlipText, RowAlign.Left);

                    BuildDashRow();
                    BuildNewLine();
                }

                BuildDashRow();

                BuildTextRow(Resources.PaymentGatewayTransaction.PleaseRetainForPersonalRecords,
                    FontType.Regular, null, RowAlign.Center);

                BuildNewLine();

                // The acquirer response code row appears only with a readable gateway response,
                // printing "RC:" alone when the nested custom data is missing.
                if (softPosResponse != null)
                {
                    string rc = null;

                    if (softPosResponse.TransRespDataObject != null &&
                        softPosResponse.TransRespDataObject.CustomDataObject != null)
                    {
                        rc = softPosResponse.TransRespDataObject.CustomDataObject.AcquirerResponseCode;
                    }

                    BuildTextRow($"RC:{rc}", FontType.Regular, null, RowAlign.Left);
                }

                // PrintDocument is the document the helper calls above have been filling, so it is
                // read only after the last row.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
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

            return response;
        }
    }
}
