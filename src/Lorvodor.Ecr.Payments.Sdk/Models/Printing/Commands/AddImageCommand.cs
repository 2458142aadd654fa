/*
 * Print command carrying raw image bytes given to the constructor; its type is always AddImage.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
    public class AddImageCommand : IPrintDocumentCommand
    {
        public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddImage; } }

        public AddImageCommand(byte[] image)
        {
            // Only the array reference is stored, so later changes to the caller's array show
            // here.
            this.Image = image;
        }

        public byte[] Image { get; set; }
    }
}
