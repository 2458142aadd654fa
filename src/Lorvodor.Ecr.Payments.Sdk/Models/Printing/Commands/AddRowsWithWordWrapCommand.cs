/*
 * Print command for text to be wrapped over rows, with alignment and an optional style; its type
 * is always AddRowsWithWordWrap.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddRowsWithWordWrapCommand : IPrintDocumentCommand
	{
		public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddRowsWithWordWrap; } }
		/// <summary>
		/// All three arguments are required; a null rowStyle is stored as null.
		/// </summary>
		public AddRowsWithWordWrapCommand(string text, Enums.RowAlign rowAlign, RowStyle? rowStyle) {
			Text = text;
			RowAlign = rowAlign;
			RowStyle = rowStyle;
		}

		public string Text { get; set; }
		public RowStyle? RowStyle { get; set; }
		public Enums.RowAlign RowAlign { get; set; }
	}
}
