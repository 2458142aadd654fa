/*
 * Builds a slip whose body is the preformatted text the transaction carries in SlipText. That body
 * is framed by the title, an optional result message, the copy notice, the device and terminal ids
 * and, for any country code other than SLO, the shared footer. Rows are added through the
 * inherited builders in call order, and the resulting PrintDocument is returned. Any exception
 * becomes a logged, unsuccessful response.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class SixPaymentsSlipBuilder : SlipBuilderBase
    {
        public SixPaymentsSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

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

                BuildSlipTitle(txn);

                if (!string.IsNullOrEmpty(txn.TransactionResultInfo))
                {
                    BuildDashRow();

                    // Up to 20 characters fits one double-size centered row; longer text is cut by
                    // the base Split helper with 40 as its argument, and each piece is centered at
                    // normal size.
                    if (txn.TransactionResultInfo.Length <= 20)
                    {
                        BuildCenteredTextRow(txn.TransactionResultInfo, FontType.Regular, RowStyle.X2);
                    }
                    else
                    {
                        foreach (var split in Split(txn.TransactionResultInfo, 40))
                        {
                            BuildCenteredTextRow(split, FontType.Regular);
                        }
                    }
                }
                
                BuildDashRow();

                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                // The id row prints only when a device id exists; a terminal id with no value
                // prints as its type's default.
                if (!string.IsNullOrEmpty(txn.PaymentGatewayDeviceId))
                {
                    BuildTwoColumnRow(string.Format("TID: {0}", txn.PaymentGatewayDeviceId), string.Format("Terminal: {0}", txn.TerminalId.GetValueOrDefault()));
                }

                // The accounting period row applies only to balance transactions with a non-empty
                // period, which is formatted into the localized template.
                if (txn.TransactionType == PaymentGatewayTransactionType.SixBalance && !string.IsNullOrEmpty(txn.AccountingPeriod))
                {
                    BuildTextRow(String.Format(Resources.General.AccountingPeriodText, txn.AccountingPeriod), FontType.Regular, null, RowAlign.Left);
                }

                // A null SlipText prints nothing. Splitting on '\r' and '\n' with
                // RemoveEmptyEntries drops blank lines, so "A\r\n\r\nB" prints two rows.
                foreach (var line in (txn.SlipText ?? string.Empty).Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                {
                    BuildTextRow(line, FontType.Regular, null, RowAlign.Left);
                }

                // The footer is left out only for the SLO country code, and it prints for every
                // transaction type and result, not just successful sales.
                if (CountryCode != "SLO")
                {
                    BuildSlipFooter(txn, printerConfigurationType, isCopy);
                }

                BuildDashRow();

                result.PrintDocument = PrintDocument;
                result.Success = true;
            }
            catch (EcrSdkException ex)
            {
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
