/*
 * Builds the slip for a VnePaymentMachine transaction, whose amounts come from a JSON status reply
 * stored in ExtraInfo rather than from the model's own amount fields. A heading chosen by
 * transaction type and the date and id rows come first. ExtraInfo is then deserialized as a
 * payment status for sales or a refund status for stornos, and its amounts are divided by 100 and
 * printed. Parsing failures are only logged inside their own try blocks, so the slip still
 * succeeds without those rows, while failures elsewhere fail the whole response.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    using System;
    using Enums;
    using Gateways.VnePaymentMachine.Messaging;
    using Messaging;
    using Models.Exceptions;
    using Models.Settings.Countries;
    using Newtonsoft.Json;
    using Resources;

    public class VnePaymentMachineSlipBuilder : SlipBuilderBase
    {
        public override bool HasSeparateSlipForMerchant => false;

        public VnePaymentMachineSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            BuildSlipResponse response = new BuildSlipResponse { Request = request };

            try
            {
                var model = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;
                // The currency is looked up once with no date argument and shared by every amount
                // row.
                var currency = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValute();

                BuildNewLine();
                BuildDashRow();

                // Only Sale and Storno get a heading, each a resource line plus an English line in
                // double size.
                if (model.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    BuildCenteredTextRow(PaymentGatewayTransaction.PaymentStatus, rowStyle: RowStyle.X2);
                    BuildCenteredTextRow("Payment status", rowStyle: RowStyle.X2);
                }
                else if (model.TransactionType == PaymentGatewayTransactionType.Storno)
                {
                    BuildCenteredTextRow(PaymentGatewayTransaction.RefundStatus, rowStyle: RowStyle.X2);
                    BuildCenteredTextRow("Refund status", rowStyle: RowStyle.X2);
                }

                BuildDashRow();

                BuildTwoColumnRow($"{PaymentGatewayTransaction.Date}: { model.DateTime:dd.MM.yyyy.}", $"{PaymentGatewayTransaction.Time}: {model.DateTime:HH:mm:ss}");

                if (model.TransactionId != null)
                {
                    BuildTwoColumnRow("Transaction ID:", $"{model.TransactionId}");
                }

                // The GUID is printed on its own full-width row under a label instead of in two
                // columns.
                if (model.TransactionGuid != null)
                {
                    var guid = model.TransactionGuid;

                    BuildNewLine();
                    BuildTextRow("Transaction GUID:");
                    BuildTextRow($"{model.TransactionGuid}");
                }

                // With ExtraInfo present, the status block comes from the JSON, and a type other
                // than Sale or Storno prints nothing here; without ExtraInfo only the result text
                // is shown.
                if (model.ExtraInfo != null)
                {
                    if (model.TransactionType == PaymentGatewayTransactionType.Sale)
                    {
                        try
                        {
                            // A deserialize failure, or a null reply whose PaymentDetails is then
                            // read, throws inside this inner try and is only logged, which leaves
                            // the slip without the amount block but still successful.
                            VnePoolPaymentStatusResponse vnePoolPaymentStatusResponse = JsonConvert.DeserializeObject<VnePoolPaymentStatusResponse>(model.ExtraInfo);

                            // Missing PaymentDetails prints nothing for the sale, not even the
                            // status line.
                            if (vnePoolPaymentStatusResponse.PaymentDetails != null)
                            {
                                BuildNewLine();

                                // Each value is converted to decimal before dividing by 100, so
                                // 1250 becomes 12.50 and the cents are kept.
                                var amount = (decimal)vnePoolPaymentStatusResponse.PaymentDetails.Amount / 100;
                                var inserted = (decimal)vnePoolPaymentStatusResponse.PaymentDetails.Inserted / 100;
                                var rest = (decimal)vnePoolPaymentStatusResponse.PaymentDetails.Rest / 100;

                                BuildTwoColumnRow($"{PaymentGatewayTransaction.Amount}:", $"{amount:0.00} {currency}");
                                BuildTwoColumnRow($"{PaymentGatewayTransaction.Inserted}:", $"{inserted:0.00} {currency}");
                                BuildTwoColumnRow($"{PaymentGatewayTransaction.Rest}:", $"{rest:0.00} {currency}");

                                // For a failed payment, the result text goes between the amounts
                                // and the gateway's status word.
                                if (model.TransactionResult != Enums.PaymentGatewayResultCode.Success)
                                {
                                    BuildDashRow();
                                    BuildTextRow(model.TransactionResultInfo, FontType.Regular, null, RowAlign.Center);
                                }

                                BuildDashRow();
                                BuildCenteredTextRow(vnePoolPaymentStatusResponse.PaymentDetails.Status, rowStyle: RowStyle.X2);
                            }
                        }
                        catch (Exception exc)
                        {
                            LogError(exc.Message, exc);
                        }
                    }
                    else if (model.TransactionType == PaymentGatewayTransactionType.Storno)
                    {
                        try
                        {
                            // The refund reply is read at its top level, and Refunded and ToRefund
                            // are scaled the same way, so 500 prints as 5.00.
                            var result = JsonConvert.DeserializeObject<VnePoolRefundStatusResponse>(model.ExtraInfo);

                            BuildNewLine();

                            var refunded = (decimal)result.Refunded / 100;
                            var toRefund = (decimal)result.ToRefund / 100;

                            BuildTwoColumnRow($"{PaymentGatewayTransaction.ToRefund}:", $"{toRefund:0.00} {currency}");
                            BuildTwoColumnRow($"{PaymentGatewayTransaction.Refunded}:", $"{refunded:0.00} {currency}");

                            if (model.TransactionResult != Enums.PaymentGatewayResultCode.Success)
                            {
                                BuildDashRow();
                                BuildTextRow(model.TransactionResultInfo, FontType.Regular, null, RowAlign.Center);
                            }

                            BuildDashRow();
                            BuildCenteredTextRow(result.RefundStatus, rowStyle: RowStyle.X2);
                        }
                        catch (Exception exc)
                        {
                            LogError(exc.Message, exc);
                        }
                    }
                }
                else
                {
                    BuildDashRow();
                    // Without ExtraInfo, the result text prints for every type and result, success
                    // included.
                    BuildTextRow(model.TransactionResultInfo, FontType.Regular, null, RowAlign.Center);
                }

                // The closing dash row and Success = true are reached even when an inner JSON
                // block failed.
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
