/*
 * Builds one combined slip, with no separate merchant copy, that mostly reprints text already
 * stored on the transaction. BuildSlip writes the title, then the disclaimer and the slip text
 * line by line between dash rows. It adds the copy notice and, when the transaction requires it, a
 * signature block chosen by the request's printer configuration, then returns the base-class
 * document. Exceptions become an unsuccessful response carrying their message.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class M2PaySlipBuilder : SlipBuilderBase
    {
        public M2PaySlipBuilder(string countryCode, bool isDebugMode)
            : base (countryCode, isDebugMode)
        {
        }

        public override bool HasSeparateSlipForMerchant
        {
            get
            {
                return false;
            }
        }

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
                PrinterConfigurationType printerConfigurationType = request.PrinterConfigurationType;

                BuildSlipTitle(paymentGatewayTransaction);
                BuildDashRow();

                if (!string.IsNullOrEmpty(paymentGatewayTransaction.TransactionDisclaimer))
                {
                    // Lines are split on CR and LF individually, so each CRLF produces an extra
                    // empty row. Each piece becomes a plain left-aligned row with no word
                    // wrapping.
                    var lines = paymentGatewayTransaction.TransactionDisclaimer.Split("\r\n".ToCharArray());
                    foreach (var line in lines)
                    {
                        BuildTextRow(line, FontType.Regular, rowAlign: RowAlign.Left);
                    }
                }

                BuildDashRow();

                // The copy notice sits between the disclaimer block and the slip text, so it
                // prints just above the transaction details.
                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                if (!string.IsNullOrEmpty(paymentGatewayTransaction.SlipText))
                {
                    var lines = paymentGatewayTransaction.SlipText.Split("\r\n".ToCharArray());
                    foreach (var line in lines)
                    {
                        BuildTextRow(line, FontType.Regular, rowAlign: RowAlign.Left);
                    }
                }

                // The signature area is built for the printer configuration taken from the
                // request.
                if (paymentGatewayTransaction.RequiresSignature)
                {
                    BuildSlipSignatureRequired(printerConfigurationType);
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
    }
}
