/*
 * Print command holding QR code text and a pixels-per-module size; its type is always AddQrCode.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddQrCodeCommand : IPrintDocumentCommand
	{
		public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddQrCode; } }
		public string Text { get; set; }
		public int PixelsPerModule { get; set; }

        /// <summary>
        /// Private, so code outside the class must supply the text.
        /// </summary>
        private AddQrCodeCommand() {
          
        }

        /// <summary>
        /// pixelsPerModule is 4 when omitted; neither argument is checked.
        /// </summary>
        public AddQrCodeCommand(string text, int pixelsPerModule = 4) {
            Text = text;
            PixelsPerModule = pixelsPerModule;
        }
	}
}
