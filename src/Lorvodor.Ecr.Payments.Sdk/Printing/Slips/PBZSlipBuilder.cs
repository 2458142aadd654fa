/*
 * Renders one card payment slip for the PBZ gateway. BuildSlip reads the request's gateway
 * transaction and unpacks its card extra info into an EcrTransaction. It passes those fields
 * through the inherited row builders in print order and returns the accumulated PrintDocument in a
 * BuildSlipResponse. The card block appears only when that extra info deserializes to a non-null
 * object; the title, dash rows, copy notice and footer come from the base class. Any exception
 * during building is logged and becomes an unsuccessful response carrying the exception message
 * instead of being thrown.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Gateways.PBZ.Models;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class PBZSlipBuilder : SlipBuilderBase
    {
        public PBZSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// No separate merchant slip is produced, so this one slip serves both sides.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => false;

        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var result = new BuildSlipResponse
            {
                Request = request
            };

            try
            {
                var txn = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;
                var printerConfigurationType = request.PrinterConfigurationType;

                // A null result skips the whole card block below, leaving only the title, dash
                // rows, copy notice and possibly the footer.
                var ecrTransaction = txn.DeserializeCardExtraInfo<EcrTransaction>();

                BuildSlipTitle(txn);

                BuildDashRow();

                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                if (ecrTransaction != null)
                {
                    string entryMode = string.Empty;
                    string txnTypeString = string.Empty;
                    // The entry mode suffix is appended to the masked card number; any other data
                    // source leaves it empty.
                    if (txn.CardDataSource == PaymentGatewayCardDataSource.Contactless) { entryMode = "(CL)"; }
                    else if (txn.CardDataSource == PaymentGatewayCardDataSource.SmartCard) { entryMode = "(C)"; }
                    else if (txn.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe) { entryMode = "(D)"; }

                    // Only Sale and Storno get a type caption; for other types the string stays
                    // empty, and the caption row further down is skipped.
                    if (txn.TransactionType == PaymentGatewayTransactionType.Sale)
                    {
                        txnTypeString = Resources.PaymentGatewayTransaction.SaleShortCaps;
                    }
                    else if (txn.TransactionType == PaymentGatewayTransactionType.Storno)
                    {
                        txnTypeString = Resources.PaymentGatewayTransaction.SaleCancellationCaps;
                    }

                    BuildTwoColumnRow("Terminal ID", ecrTransaction.TerminalId, null);
                    BuildTwoColumnRow(Resources.PaymentGatewayTransaction.Merchant, ecrTransaction.MerchantId, null);

                    BuildCenteredTextRow(ecrTransaction.HeaderLine1, FontType.Regular, null);
                    BuildCenteredTextRow(ecrTransaction.HeaderLine2, FontType.Regular, null);
                    BuildCenteredTextRow(ecrTransaction.HeaderLine3, FontType.Regular, null);

                    BuildTextRow(ecrTransaction.CardName, FontType.Regular, RowStyle.X2, RowAlign.Left);

                    // Keeps the last four digits, pads back to the full length with asterisks and
                    // appends the entry mode: a 16-digit PAN ending 3456 read contactless gives
                    // "************3456(CL)", which is 20 characters.
                    var cardNumberString = $"{ecrTransaction.PAN.Substring(ecrTransaction.PAN.Length - 4).PadLeft(ecrTransaction.PAN.Length, '*')}{entryMode}";
                    // Anything over 20 characters drops to normal width, e.g. a 17-digit PAN with
                    // "(CL)" gives 21; 20 or fewer print double size.
                    if (cardNumberString.Length > 20)
                    {
                        BuildTextRow(cardNumberString, FontType.Regular, null, RowAlign.Left);
                    }
                    else
                    {
                        BuildTextRow(cardNumberString, FontType.Regular, RowStyle.X2, RowAlign.Left);
                    }

                    // The expiry is always printed masked and never taken from the transaction
                    // data.
                    BuildTextRow("Exp. **/**", FontType.Regular, null, RowAlign.Right);

                    BuildTextRow($"{ecrTransaction.ApplicationId} / {ecrTransaction.ApplicationName}", FontType.Regular, null, RowAlign.Left);

                    if (!string.IsNullOrEmpty(txnTypeString))
                    {
                        BuildTextRow(txnTypeString, FontType.Regular, RowStyle.X2, RowAlign.Left);
                    }

                    // The currency code depends on the country and on the transaction's accounting
                    // date.
                    var currency = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValuteISO4217(txn.AccountingDate);

                    BuildTwoColumnRow($"{Resources.PaymentGatewayTransaction.BatchNumberCaps}: {ecrTransaction.BatchNumber}", $"{Resources.PaymentGatewayTransaction.ReceiptNumberCaps}: {ecrTransaction.InvoiceNumber}");

                    // ParseExact needs six-digit yyMMdd and HHmmss strings; any other shape throws
                    // a FormatException, which the general catch turns into a failed response. The
                    // output uses the current culture's short date and time formats.
                    BuildTwoColumnRow($"{Resources.PaymentGatewayTransaction.DateCaps}: {DateTime.ParseExact(ecrTransaction.TransactionDate, "yyMMdd", System.Globalization.CultureInfo.CurrentCulture).ToShortDateString()}", $"{Resources.PaymentGatewayTransaction.TimeCaps}: {DateTime.ParseExact(ecrTransaction.TransactionTime, "HHmmss", System.Globalization.CultureInfo.CurrentCulture).ToShortTimeString()}");

                    BuildTwoColumnRow($"RRN: {ecrTransaction.RRN}", $"{Resources.PaymentGatewayTransaction.ApprovalNumberCaps}: {ecrTransaction.ApprovalNumber}");

                    // The "0.00" format forces two decimals in the current culture, so 12.5 prints
                    // as 12.50 (or 12,50).
                    BuildTwoColumnRow(Resources.PaymentGatewayTransaction.AmountCaps, $"{txn.Amount:0.00} {currency}", RowStyle.X2);
                    BuildNewLine();

                    // The contactless logo is left off cancellations even when graphics are on,
                    // and a null image is skipped.
                    if (enableGraphics && txn.TransactionType != PaymentGatewayTransactionType.Storno)
                    {
                        var imageBytes = GetContactLessLogo();
                        if (imageBytes != null)
                        {
                            BuildImage(imageBytes);
                        }
                    }

                    BuildCenteredTextRow(ecrTransaction.HostResponseText, FontType.Regular, RowStyle.X2);

                    var cardholderName = ecrTransaction.CardholderName;
                    if (cardholderName != null)
                    {
                        BuildTextRow(System.Text.RegularExpressions.Regex.Replace(cardholderName.Trim(), "[^/]", "*"), FontType.Regular, null, RowAlign.Left);
                    }

                    BuildTextRow(ecrTransaction.CryptogramData, FontType.Regular, null, RowAlign.Left);
                }

                // The footer appears only for a successful Sale, whether or not card details were
                // found.
                if (txn.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    if (txn.TransactionResult == PaymentGatewayResultCode.Success)
                    {
                        BuildSlipFooter(txn, printerConfigurationType, isCopy);
                    }
                }

                BuildDashRow();

                // PrintDocument is read only after every row has been added, so it holds the whole
                // slip.
                result.PrintDocument = PrintDocument;
                result.Success = true;
            }
            catch (EcrSdkException ex)
            {
                // SDK exceptions and all other exceptions are handled the same way: a failure
                // flag, the message, and a log entry.
                result.Success = false;
                result.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }

            return result;
        }
    }
}
