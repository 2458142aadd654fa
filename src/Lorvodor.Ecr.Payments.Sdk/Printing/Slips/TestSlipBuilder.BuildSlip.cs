/*
 * Builds a test slip for a transaction, row by row in a fixed order: title, a copy notice for
 * copies, "TEST", date and time, recipient, amount and footer. Any exception while building is
 * logged and returned as Success false with its message, instead of being thrown.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Messaging;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public partial class TestSlipBuilder
    {
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var response = new BuildSlipResponse { Request = request };

            try
            {
                // A null request or transaction throws inside the try and comes back as a failed
                // response.
                var model = request.PaymentGatewayTransaction;

                BuildSlipTitle(model);
                BuildDashRow();

                if (request.IsCopy)
                {
                    BuildIsCopyMessage();
                }

                BuildCenteredTextRow("TEST");
                // Date and time are split over two columns, with the date as day.month.year
                // followed by a trailing dot.
                BuildTwoColumnRow($"{Resources.PaymentGatewayTransaction.Date}: {model.DateTime:dd.MM.yyyy.}", $"{Resources.PaymentGatewayTransaction.Time}: {model.DateTime:HH:mm:ss}");
                BuildTwoColumnRow("Recipient:", request.SlipRecipientType.ToString());
                BuildDashRow();
                BuildAmount(model, request.IsCopy);
                BuildSlipFooter(model, request.PrinterConfigurationType, request.IsCopy);
                BuildDashRow();

                // PrintDocument is only handed out after every row is built; on failure it stays
                // unset.
                response.PrintDocument = PrintDocument;
                response.Success = true;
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
