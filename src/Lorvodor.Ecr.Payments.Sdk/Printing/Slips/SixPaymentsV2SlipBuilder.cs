/*
 * Turns one gateway transaction from a BuildSlipRequest into a slip by calling the inherited row
 * helpers in a fixed order: title, terminal and time block, result message, the gateway's own slip
 * text, then a signature or PIN/contactless notice. The rows collect in the base PrintDocument,
 * which is placed in the response only after every step has finished. SlipRecipientType selects
 * whether the merchant or the cardholder text forms the body, so the two copies differ only in
 * that block.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    using System;
    using Enums;
    using Messaging;
    using Models.Exceptions;
    using Resources;

    public class SixPaymentsV2SlipBuilder : SlipBuilderBase
    {
        public SixPaymentsV2SlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        public override bool HasSeparateSlipForMerchant => true;

        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            // The response is created before the try so the request is echoed back even when
            // building fails; on failure PrintDocument stays unset and Success is false.
            BuildSlipResponse response = new BuildSlipResponse { Request = request };

            try
            {
                var model = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;
                var printerConfigurationType = request.PrinterConfigurationType;

                BuildSlipTitle(model);

                // The dash row, copy marker, date/time and terminal rows are all skipped when the
                // gateway reported no device id, so the slip goes straight from the title to the
                // result block.
                if (!string.IsNullOrEmpty(model.PaymentGatewayDeviceId))
                {
                    BuildDashRow();

                    if (isCopy)
                    {
                        BuildIsCopyMessage();
                    }

                    BuildTwoColumnRow($"{PaymentGatewayTransaction.Date}: {model.DateTime:dd.MM.yyyy.}", $"{PaymentGatewayTransaction.Time}: {model.DateTime:HH:mm:ss}");
                    // A null TerminalId prints as "Terminal: 0" rather than an empty column.
                    BuildTwoColumnRow($"TID: {model.PaymentGatewayDeviceId}", $"Terminal: {model.TerminalId ?? 0}");
                }

                if (!string.IsNullOrEmpty(model.TransactionResultInfo))
                {
                    BuildDashRow();

                    // A message of up to 20 characters fits on one double-size row; anything
                    // longer takes the normal-size wrapped branch.
                    if (model.TransactionResultInfo.Length <= 20)
                    {
                        BuildCenteredTextRow(model.TransactionResultInfo, rowStyle: RowStyle.X2);
                    }
                    else
                    {
                        // The inherited Split is given a width of 40, and each piece it returns
                        // becomes its own centered row.
                        foreach (var row in Split(model.TransactionResultInfo, 40))
                        {
                            BuildCenteredTextRow(row);
                        }
                    }
                }

                BuildDashRow();

                // When MerchantSlipText is null, a merchant request falls back to the cardholder
                // SlipText.
                if (request.SlipRecipientType == Enums.SlipRecipientType.Merchant && model.MerchantSlipText != null)
                {
                    // The split is on CR and LF as separate characters, with empty entries
                    // removed, so any line ending breaks a row and blank lines vanish:
                    // "A\r\n\r\nB" yields only the rows "A" and "B".
                    var rows = model.MerchantSlipText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    foreach (var row in rows)
                    {
                        BuildTextRow(row);
                    }
                }
                else
                {
                    if (model.SlipText != null)
                    {
                        var rows = model.SlipText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                        foreach (var row in rows)
                        {
                            BuildTextRow(row);
                        }
                    }
                }

                // A signature requirement takes priority; otherwise only a successful sale gets a
                // notice, and failed or non-sale transactions end without one.
                if (model.RequiresSignature)
                {
                    BuildSlipSignatureRequired(printerConfigurationType);
                }
                else
                {
                    if (model.TransactionType == Enums.PaymentGatewayTransactionType.Sale)
                    {
                        if (model.TransactionResult == Enums.PaymentGatewayResultCode.Success)
                        {
                            // Contactless sales get the charge-my-account wording, and every other
                            // card data source is treated as PIN-authorized; each notice prints
                            // resource lines, then a fixed English version below a "---" divider.
                            if (model.CardDataSource == Enums.PaymentGatewayCardDataSource.Contactless)
                            {
                                BuildCenteredTextRow(PaymentGatewayTransaction.ChargeMyAccount);
                                BuildCenteredTextRow(PaymentGatewayTransaction.ForRequestedAmount);
                                BuildCenteredTextRow("---");
                                BuildCenteredTextRow("Please charge me");
                                BuildCenteredTextRow("for specified amount");
                            }
                            else
                            {
                                BuildCenteredTextRow(PaymentGatewayTransaction.TransactionAuthorizedByPin);
                                BuildCenteredTextRow(PaymentGatewayTransaction.SignatureNotRequired);
                                BuildCenteredTextRow("---");
                                BuildCenteredTextRow("Transaction is authorized by PIN");
                                BuildCenteredTextRow("signature is not required");
                            }
                        }
                    }
                }

                BuildDashRow();

                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                // The SDK's own exception is caught first, and any other exception, such as one
                // from a null transaction, lands in the second handler; both handlers record the
                // message the same way.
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
