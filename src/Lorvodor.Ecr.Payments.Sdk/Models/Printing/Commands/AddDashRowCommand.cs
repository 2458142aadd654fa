/*
 * Print command with no data; its type property always reports AddDashRow.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddDashRowCommand : IPrintDocumentCommand
	{
		public PrintDocumentCommandType PrintDocumentComandType {get { return PrintDocumentCommandType.AddDashRow; }}
	}
}
