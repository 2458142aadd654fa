/*
 * Print command with no data; its type property always reports AddSpace.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddSpaceCommand : IPrintDocumentCommand
	{
		public PrintDocumentCommandType PrintDocumentComandType {get { return PrintDocumentCommandType.AddSpace; }}

	}
}
