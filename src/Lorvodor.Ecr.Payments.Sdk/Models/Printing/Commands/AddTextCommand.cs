/*
 * Print command for a single text row with font type, alignment and optional row style; its type
 * is always AddTextRow.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddTextRowCommand : IPrintDocumentCommand
	{
		public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddTextRow; } }
		public string Text { get; set; }
		public FontType FontType { get; set; }
		/// <summary>
		/// The constructors never set this, so it stays null unless assigned later.
		/// </summary>
		public RowStyle? RowStyle { get; set; }
		public RowAlign RowAlign { get; set; }

        /// <summary>
        /// Private, so code outside the class must supply the text.
        /// </summary>
        private AddTextRowCommand() {
        }

		/// <summary>
		/// Defaults to Regular font and left alignment.
		/// </summary>
		public AddTextRowCommand(string text, FontType fontType = FontType.Regular, RowAlign rowAlign = RowAlign.Left)
		{
			Text = text;
			FontType = fontType;
			RowAlign = rowAlign;
		}

	}
}
