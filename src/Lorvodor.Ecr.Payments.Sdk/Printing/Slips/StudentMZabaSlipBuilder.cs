/*
 * Builds the printed slip for a Student M-Zaba sale or storno transaction and returns it inside a
 * BuildSlipResponse. Rows are appended in print order through the base class's Build* helpers,
 * which accumulate into the inherited PrintDocument. The transaction's ExtraInfo JSON, when it
 * parses, supplies an invoice status that becomes a large status label. Without that status, a
 * failed transaction gets a rejection label instead. Any exception produces an unsuccessful
 * response carrying the exception message, which is also logged.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.StudentMZaba.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Lorvodor.Ecr.Payments.Sdk.Resources;
using Newtonsoft.Json;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class StudentMZabaSlipBuilder : SlipBuilderBase
    {
        public StudentMZabaSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode) { }

        /// <summary>
        /// The builder reports no separate merchant slip, so callers get one slip for the whole
        /// transaction.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => false;

        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            // Success starts true and the request is echoed back; only the catch block turns
            // Success to false.
            var response = new BuildSlipResponse()
            {
                Success = true,
                Request = request
            };

            try
            {
                var paymentGatewayTransaction = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;

                // A null PaymentGatewayTransaction throws here and ends in the outer catch as an
                // unsuccessful response.
                LogDebug(string.Format("Building slip for transaction GUID: {0}", paymentGatewayTransaction.TransactionGuid), null);

                GetInvoiceResponse getInvoiceResponse = null;
                
                if (!string.IsNullOrWhiteSpace(paymentGatewayTransaction.ExtraInfo))
                {
                    try
                    {
                        // If the JSON does not parse, getInvoiceResponse stays null, and the slip
                        // falls back to the layout used when there is no invoice status.
                        getInvoiceResponse = JsonConvert.DeserializeObject<GetInvoiceResponse>(paymentGatewayTransaction.ExtraInfo);
                    }
                    catch (Exception e)
                    {
                    }   
                }

                BuildDashRow();

                BuildCenteredTextRow("STUDENT M-ZABA", FontType.Regular);

                // The reference source depends on the type: TransactionId for a sale and
                // TransactionNumberString for a storno. For any other type it stays null and gets
                // the "ORIG. REFERENCA:" header.
                string originalReference = null;

                if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    BuildCenteredTextRow("POTVRDA O TEREĆENJU", FontType.Regular);
                    originalReference = paymentGatewayTransaction.TransactionId;
                }
                else if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Storno)
                {
                    BuildCenteredTextRow("STORNO TEREĆENJA", FontType.Regular);
                    originalReference = paymentGatewayTransaction.TransactionNumberString;
                }

                BuildDashRow();

                if (paymentGatewayTransaction.TerminalId != null)
                {
                    BuildTwoColumnRow("TERMINAL ID: ", paymentGatewayTransaction.TerminalId.Value.ToString());
                }

                BuildTwoColumnRow($"DATUM: {paymentGatewayTransaction.DateTime.ToString("dd.MM.yyyy.")}",
                    $"VRIJEME: {paymentGatewayTransaction.DateTime.ToString("HH:mm:ss")}");

                // The currency code comes from the country settings for the builder's CountryCode,
                // not from the transaction.
                var iso4217 = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValuteISO4217();

                // The amount always has two decimals, so Amount 12.5 with code EUR prints "12.50
                // EUR".
                var transactionAmount = $"{paymentGatewayTransaction.Amount:0.00} {iso4217}";

                BuildTwoColumnRow($"{Resources.PaymentGatewayTransaction.AmountCaps}:", transactionAmount);

                BuildDashRow();

                if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    BuildTextRow("REFERENCA:");
                }
                else
                {
                    BuildTextRow("ORIG. REFERENCA:");
                }

                BuildTextRow(originalReference);

                // Any non-success result also prints the transaction GUID under the reference.
                if (paymentGatewayTransaction.TransactionResult != PaymentGatewayResultCode.Success)
                {
                    BuildTextRow($"TRANS. GUID:");
                    BuildTextRow(paymentGatewayTransaction.TransactionGuid.ToString());
                }

                // Statuses are matched after ToUpper, so "paid" and "PAID" both map to "PLAĆENO".
                // An unrecognised status is printed exactly as received.
                if (getInvoiceResponse != null && !getInvoiceResponse.InvoiceStatus.IsNullOrEmpty())
                {
                    string studentMzabaStatusLabel = getInvoiceResponse.InvoiceStatus;
                    switch (getInvoiceResponse.InvoiceStatus.ToUpper())
                    {
                        case "IN_PROCESS":
                            studentMzabaStatusLabel = "NAPLATA U TIJEKU";
                            break;
                        case "PAID":
                            studentMzabaStatusLabel = "PLAĆENO";
                            break;
                        case "TIMEOUTED":
                            studentMzabaStatusLabel = "NAPLATA NIJE IZVRŠENA";
                            break;
                        case "CANCELED":
                            studentMzabaStatusLabel = "NAPLATA OTKAZANA";
                            break;
                        case "REVERSALED":
                            studentMzabaStatusLabel = "STORNIRANO";
                            break;
                    }

                    BuildDashRow();
                    BuildCenteredTextRow(studentMzabaStatusLabel, FontType.Regular, RowStyle.X2);
                }

                // For failed transactions
                if (paymentGatewayTransaction.TransactionResult != PaymentGatewayResultCode.Success)
                {
                    if (!paymentGatewayTransaction.TransactionDisclaimer.IsNullOrEmpty())
                    {
                        BuildDashRow();
                        BuildRowsWithWordWrap(paymentGatewayTransaction.TransactionDisclaimer, RowAlign.Left);
                    }

                    // "ODBIJENO" appears only when no invoice status label was printed above, so a
                    // failed slip shows either the mapped status or the rejection label, not both.
                    if (getInvoiceResponse == null || getInvoiceResponse.InvoiceStatus.IsNullOrEmpty()) 
                    {
                        BuildDashRow();
                        BuildCenteredTextRow("ODBIJENO", FontType.Regular, RowStyle.X2);
                    }
                }
                else if (paymentGatewayTransaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    // A successful storno always gets the large "STORNIRANO" label, while a
                    // successful sale gets no result label beyond any invoice status.
                    if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Storno)
                    {
                        BuildDashRow();
                        BuildCenteredTextRow("STORNIRANO", FontType.Regular, RowStyle.X2);
                    }
                }

                BuildDashRow();

                // PrintDocument holds every row appended by the Build* calls above, so it is
                // attached only after the last dash row.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (Exception e)
            {
                // On failure PrintDocument is not attached, and any rows already built are not
                // returned.
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }

            return response;
        }
    }
}
