/*
 * Builds a slip for a settle transaction from the gateway transaction alone. It prints the title,
 * an optional embedded bitmap logo, the disclaimer, the terminal and transaction identifiers, the
 * copy notice, the amount with its currency and, for sales, an account charge line. Rows come from
 * the inherited builders in call order, and the finished PrintDocument is returned in the
 * response. Failures are logged and reported through Success and ErrorMessage instead of being
 * thrown. GetLogo supplies the image bytes from the assembly's manifest resources.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class SettleSlipBuilder : SlipBuilderBase
    {
        public SettleSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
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

                BuildSlipTitle(txn);

                BuildDashRow();

                // Graphics are opt-in, and a missing logo resource simply leaves the image out.
                if (enableGraphics)
                {
                    var imageBytes = GetLogo();
                    if (imageBytes != null)
                    {
                        BuildImage(imageBytes);
                    }
                }

                if (!string.IsNullOrEmpty(txn.TransactionDisclaimer))
                {
                    // A disclaimer of 20 characters or fewer fits one centered double-size row;
                    // longer ones go line by line through word wrap.
                    if (txn.TransactionDisclaimer.Length <= 20)
                    {
                        BuildCenteredTextRow(txn.TransactionDisclaimer, FontType.Regular, RowStyle.X2);
                    }
                    else
                    {
                        // Splitting on '\r' and '\n' as separate characters means a CRLF yields an
                        // empty string between the pieces, and that empty line is also passed to
                        // the word-wrap builder.
                        foreach (var line in txn.TransactionDisclaimer.Split("\r\n".ToCharArray()))
                        {
                            BuildTextWithWordWrapCommand(line, RowAlign.Left);
                        }
                    }
                }
                
                BuildTwoColumnRow(Resources.PaymentGatewayTransaction.TerminalId + ": ", txn.TerminalId.ToString());

                BuildTwoColumnRow(Resources.PaymentGatewayTransaction.TransactionID + ": ", txn.TransactionId);

                // The transaction number uses the splittable two-column variant, while the
                // terminal and transaction IDs use the plain row.
                BuildTwoColumnRowSplittableCommand(Resources.PaymentGatewayTransaction.TransactionNumberString + ": ",
                    txn.TransactionNumberString);

                // Here the copy notice comes after the identifier rows and before the amount.
                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                BuildTextRow(Resources.PaymentGatewayTransaction.AmountCaps + ":", FontType.Regular, RowStyle.X2,
                    RowAlign.Left);

                var currency = CountrySettingsFactory.GetCountrySettings(CountryCode)
                    .GetValuteISO4217(txn.AccountingDate);

                // The amount prints with two decimals in the current culture, followed by the
                // currency code the country settings give for the accounting date, e.g. 12.5
                // becomes "12.50" plus the code.
                BuildTextRow(string.Format("{0:0.00} {1}", txn.Amount, currency), FontType.Regular, RowStyle.X2,
                    RowAlign.Right);

                // Only sales get the account charge text, set off by its own dash row.
                if (txn.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    BuildDashRow();

                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.ChargeMyAccountForAmount);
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

        /// <summary>
        /// Reads the settle.bmp manifest resource from the assembly that contains SlipBuilderBase
        /// into a byte array. Returns null when that resource is absent, and BuildSlip then prints
        /// no logo.
        /// </summary>
        private byte[] GetLogo()
        {
            var stream = System.Reflection.Assembly.GetAssembly(typeof(SlipBuilderBase))
                .GetManifestResourceStream("Lorvodor.Ecr.Payments.Sdk.Resources.Images.settle.bmp");

            byte[] data;
            if (stream != null)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    data = ms.ToArray();
                }
            }
            else
            {
                return null;
            }

            return data;
        }
    }
}
