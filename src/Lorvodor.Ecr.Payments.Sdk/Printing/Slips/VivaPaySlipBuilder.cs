/*
 * Lays out one slip for every recipient of a VivaPay transaction, top to bottom: location and
 * header, decline banner, date and card, type heading and amount, tip split and approval notice,
 * then reference numbers. Local-language lines are paired with fixed English lines. The currency
 * label comes from the country settings for CountryCode. Rows collect through the inherited
 * helpers and are returned as PrintDocument only when the whole layout completes.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    using System;
    using Messaging;
    using Models.Exceptions;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
    using Lorvodor.Ecr.Payments.Sdk.Resources;
    using Printing;

    public class VivaPaySlipBuilder : SlipBuilderBase
    {
        public VivaPaySlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// False because BuildSlip never reads SlipRecipientType, so merchant and cardholder get
        /// identical output.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => false;

        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            BuildSlipResponse response = new BuildSlipResponse { Request = request };

            try
            {
                var model = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;
                var printerConfigurationType = request.PrinterConfigurationType;
                var posLocationName = request.PosLocationName;

                BuildDashRow();
                BuildTextRow(posLocationName);
                BuildNewLine();

                BuildCenteredTextRow("Račun".ToUpper());

                // A result other than Success adds a double-size decline banner but does not stop
                // the slip; the amount, date and references still print below it.
                if (model.TransactionResult != Enums.PaymentGatewayResultCode.Success)
                {
                    BuildCenteredTextRow("Odbijeno", rowStyle: RowStyle.X2);
                    BuildCenteredTextRow("---");
                    BuildCenteredTextRow("Transaction", rowStyle: RowStyle.X2);
                    BuildCenteredTextRow("Declined", rowStyle: RowStyle.X2);
                }

                // DateCreated is read through .Value, so a null value throws
                // InvalidOperationException, which the outer catch turns into a failed response.
                // The d.M.yyyy and H:mm formats drop leading zeros and are joined with "-".
                BuildCenteredTextRow(model.DateCreated.Value.ToString("d.M.yyyy") + "-" + model.DateCreated.Value.ToString("H:mm"));

                if (model.CardCompanyName != null)
                {
                    BuildCenteredTextRow(model.CardCompanyName.ToUpper());
                }

                if (model.EncryptedPAN != null)
                {
                    BuildCenteredTextRow(model.EncryptedPAN);
                }

                BuildNewLine();

                // Only Sale and Storno get a heading; other types go straight to the amount.
                if (model.TransactionType == Enums.PaymentGatewayTransactionType.Sale)
                {
                    BuildCenteredTextRow("Prodaja/Sale:", rowStyle: RowStyle.X2);
                }
                else if (model.TransactionType == Enums.PaymentGatewayTransactionType.Storno)
                {
                    BuildCenteredTextRow("Storno/Cancel:", rowStyle: RowStyle.X2);
                }

                // The currency is resolved for model.DateTime, while the printed timestamp comes
                // from DateCreated.
                var currency = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValute(model.DateTime);
                BuildCenteredTextRow($"{model.Amount:0.00} {currency}", rowStyle: RowStyle.X2);
                BuildNewLine();

                if (model.TransactionResult == Enums.PaymentGatewayResultCode.Success)
                {
                    // The tip block needs both success and a positive tip. The bill line is Amount
                    // minus TipAmount: an Amount of 25.00 with a TipAmount of 3.00 prints 22.00
                    // and 3.00.
                    if (model.TipAmount != null && model.TipAmount > 0)
                    {
                        BuildCenteredTextRow(Printing.BillLabel);
                        BuildCenteredTextRow($"{(model.Amount - model.TipAmount):0.00} {currency}");
                        BuildNewLine();
                        BuildCenteredTextRow(Printing.TipLabel);
                        BuildCenteredTextRow($"{model.TipAmount:0.00} {currency}");
                        BuildNewLine();
                    }

                    // The approval line is fixed to contactless; a ContactlessPin source adds one
                    // extra resource line before each language's closing lines.
                    BuildCenteredTextRow("Odobreno - Contactless".ToUpper());

                    if (model.CardDataSource == Enums.PaymentGatewayCardDataSource.ContactlessPin)
                    {
                        BuildCenteredTextRow(Printing.PaymentGatewayTransactionPin1);
                    }

                    BuildCenteredTextRow(Printing.PaymentGatewayTransactionPin2);
                    BuildCenteredTextRow("Molimo zadržite račun.");
                    BuildCenteredTextRow("---");

                    if (model.CardDataSource == Enums.PaymentGatewayCardDataSource.ContactlessPin)
                    {
                        BuildCenteredTextRow(Printing.PaymentGatewayTransactionPin3);
                    }

                    BuildCenteredTextRow(Printing.PaymentGatewayTransactionPin4);
                    BuildCenteredTextRow("Please keep the receipt.");
                    BuildNewLine();
                }

                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                // STAN and TID always print; a null device id leaves "TID:" with nothing after it.
                BuildTwoColumnRow("STAN:" + model.TransactionNumber.ToString(), "TID:" + (model.PaymentGatewayDeviceId != null ? model.PaymentGatewayDeviceId : ""));

                // This row prints when either value exists, and the missing one is left blank; an
                // auth code alone gives an empty "RRN:" beside it.
                if (model.CardExtraInfo != null || model.AuthorizationCode != null)
                {
                    BuildTwoColumnRow("RRN:" + (model.CardExtraInfo != null ? model.CardExtraInfo : ""), "AUTH:" + (model.AuthorizationCode != null ? model.AuthorizationCode : ""));
                }

                if (model.TransactionNumberString != null)
                {
                    BuildTwoColumnRow("Order Code:", model.TransactionNumberString);
                }

                BuildDashRow();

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
