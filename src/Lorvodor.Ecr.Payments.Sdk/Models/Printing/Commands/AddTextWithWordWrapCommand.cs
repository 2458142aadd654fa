/*
 * Print command for text that wraps, with an alignment and an optional style; its type is always
 * AddTextWithWordWrap.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddTextWithWordWrapCommand : IPrintDocumentCommand
	{
        public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddTextWithWordWrap; } }
		/// <summary>
		/// Alignment defaults to Left and the style defaults to null, so only the text is required.
		/// </summary>
		public AddTextWithWordWrapCommand(string text, RowAlign rowAlign = RowAlign.Left, RowStyle? rowStyle = null)
		{
			Text = text;
			RowAlign = rowAlign;
			RowStyle = rowStyle;
		}

		public string Text { get; set; }
		public RowAlign RowAlign { get; set; }
		public RowStyle? RowStyle { get; set; }
	}
}
