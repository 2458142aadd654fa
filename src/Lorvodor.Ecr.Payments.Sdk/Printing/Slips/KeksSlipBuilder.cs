/*
 * Builds a single combined slip, with no separate merchant copy, from a payment gateway
 * transaction. BuildSlip appends rows to the base-class document in a fixed order: title, optional
 * embedded logo, disclaimer, terminal and transaction identifiers, copy notice, storno banner,
 * amount in the country's currency, and a confirmation line for sales. It then returns the
 * document. GetLogo supplies the logo bytes from an embedded bitmap, and any exception is turned
 * into an unsuccessful response carrying its message.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using System;
using System.IO;
using System.Reflection;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class KeksSlipBuilder : SlipBuilderBase
    {
        public KeksSlipBuilder(string countryCode, bool isDebugMode)
            : base (countryCode, isDebugMode)
        {
        }

        public override bool HasSeparateSlipForMerchant { get => false; }

        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            BuildSlipResponse response = new BuildSlipResponse()
            {
                Request = request,
            };

            try
            {
                PaymentGatewayTransaction paymentGatewayTransaction = request.PaymentGatewayTransaction;
                bool isCopy = request.IsCopy;
                bool enableGraphics = request.EnableGraphics;

                BuildSlipTitle(paymentGatewayTransaction);
                BuildDashRow();

                // The logo is added only when graphics are enabled and the embedded resource
                // exists; a missing resource simply leaves it out.
                if (enableGraphics)
                {
                    byte[] logo = GetLogo();
                    if (logo != null)
                    {
                        BuildImage(logo);
                    }
                }

                if (!string.IsNullOrEmpty(paymentGatewayTransaction.TransactionDisclaimer))
                {
                    // Disclaimers of 20 characters or fewer print as one centered double-size row.
                    // Longer ones are split on CR and LF separately, so "a\r\nb" yields "a", an
                    // empty piece and "b", and each piece is word-wrapped and left-aligned.
                    if (paymentGatewayTransaction.TransactionDisclaimer.Length <= 20)
                    {
                        BuildCenteredTextRow(paymentGatewayTransaction.TransactionDisclaimer, FontType.Regular, RowStyle.X2);
                    }
                    else
                    {
                        var lines = paymentGatewayTransaction.TransactionDisclaimer.Split("\r\n".ToCharArray());
                        foreach (var line in lines)
                        {
                            BuildTextWithWordWrapCommand(line, RowAlign.Left);
                        }
                    }
                }

                BuildTwoColumnRow($"TID", paymentGatewayTransaction.PaymentGatewayDeviceId);

                // Each identifier row is added only when its value is non-empty.
                if (!string.IsNullOrEmpty(paymentGatewayTransaction.TransactionId))
                {
                    BuildTwoColumnRowSplittableCommand(Resources.PaymentGatewayTransaction.TransactionID + ": ", paymentGatewayTransaction.TransactionId, forceTwoColumns: true);
                }

                if (!string.IsNullOrEmpty(paymentGatewayTransaction.TransactionNumberString))
                {
                    BuildTwoColumnRowSplittableCommand(Resources.PaymentGatewayTransaction.TransactionNumberString + ": ", paymentGatewayTransaction.TransactionNumberString, forceTwoColumns: true);
                }

                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Storno)
                {
                    BuildDashRow();
                    BuildTextRow(Resources.PaymentGatewayTransaction.StornoCaps, FontType.Regular, rowAlign: RowAlign.Left);
                    BuildDashRow();
                }

                // The storno banner, when present, sits directly above this amount heading, so a
                // reversal is marked before its amount.
                BuildTextRow(Resources.PaymentGatewayTransaction.AmountCaps, FontType.Regular, rowAlign: RowAlign.Left, rowStyle: RowStyle.X2);

                // The currency code comes from the country settings for the transaction's
                // accounting date, not from the transaction itself. The amount below uses a fixed
                // two-decimal pattern: 12.5 prints as 12.50 followed by that code, with the
                // decimal mark taken from the current culture.
                string currency = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValuteISO4217(paymentGatewayTransaction.AccountingDate);

                BuildTextRow(string.Format("{0:0.00} {1}", paymentGatewayTransaction.Amount, currency), FontType.Regular, rowAlign: RowAlign.Right, rowStyle: RowStyle.X2);

                // Only sales get the account-charge confirmation line; other transaction types go
                // straight to the closing dash row.
                if (paymentGatewayTransaction.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    BuildDashRow();
                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.ChargeMyAccountForAmount, FontType.Regular);
                }

                BuildDashRow();

                response.PrintDocument = PrintDocument;

                response.Success = true;
            }
            catch (EcrSdkException exception)
            {
                response.Success = false;
                response.ErrorMessage = exception.Message;
                LogError(exception.Message, exception);
            }
            catch (Exception exception)
            {
                response.Success = false;
                response.ErrorMessage = exception.Message;
                LogError(exception.Message, exception);
            }

            return response;
        }

        /// <summary>
        /// Reads the embedded bitmap from the assembly that defines SlipBuilderBase and returns its
        /// full contents as bytes, or null when no resource has that name.
        /// </summary>
        private byte[] GetLogo()
        {
            Stream stream = Assembly.GetAssembly(typeof(SlipBuilderBase)).GetManifestResourceStream("Lorvodor.Ecr.Payments.Sdk.Resources.Images.kekspay.bmp");

            if (stream != null)
            {
                byte[] result;

                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    memoryStream.Position = 0;

                    result = memoryStream.ToArray();
                }

                return result;
            }

            return null;
        }
    }
}
