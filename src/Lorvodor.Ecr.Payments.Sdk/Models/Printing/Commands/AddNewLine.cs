/*
 * Print command with no data; its type property always reports AddNewLine.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddNewLine : IPrintDocumentCommand
	{
        public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddNewLine; } }
	}
}
