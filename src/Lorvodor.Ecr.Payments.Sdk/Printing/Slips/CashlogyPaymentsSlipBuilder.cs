/*
 * Builds a cash-device slip from the title, a reference taken from the transaction GUID, and the
 * transaction's preformatted SlipText. The SlipText is copied line by line rather than composed
 * from individual fields. Errors are caught, logged and reported through Success and ErrorMessage.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class CashlogyPaymentsSlipBuilder : SlipBuilderBase
    {
        public CashlogyPaymentsSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        public override bool HasSeparateSlipForMerchant => false;

        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var response = new BuildSlipResponse { Request = request };

            try
            {
                var paymentGatewayTransaction = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;

                BuildSlipTitle(paymentGatewayTransaction);

                BuildDashRow();

                var reference = $"Ref:{paymentGatewayTransaction.TransactionGuid}";
                BuildTextRow(reference, FontType.Regular);

                BuildDashRow();

                // Here the copy notice comes after the reference block rather than straight after
                // the title, unlike the card slips in the other builders.
                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                // Append the lines of the slip text, right aligned
                var lines = (paymentGatewayTransaction.SlipText ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Splitting on CR and LF with empty entries removed handles CRLF line endings and
                // drops blank lines, so "A\r\n\r\nB" yields two right-aligned rows, A and B. A
                // null SlipText gives no rows, leaving only the surrounding dash rows.
                foreach (var line in lines)
                {
                    BuildTextRow(line, FontType.Regular, null, RowAlign.Right);
                }

                BuildDashRow();

                response.PrintDocument = this.PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException esdkex)
            {
                // Both catches leave PrintDocument unassigned, so only Success tells the caller
                // whether a document is present.
                response.Success = false;
                response.ErrorMessage = esdkex.Message;
                LogError(esdkex.Message, esdkex);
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
