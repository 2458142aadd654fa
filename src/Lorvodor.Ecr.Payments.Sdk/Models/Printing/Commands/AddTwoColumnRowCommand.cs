/*
 * Print command for one row with two text columns and an optional style; its type is always
 * AddTwoColumnRow.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddTwoColumnRowCommand : IPrintDocumentCommand
	{
		public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddTwoColumnRow; } }
		/// <summary>
		/// All arguments are required, though rowStyle may be null.
		/// </summary>
		public AddTwoColumnRowCommand(string column1, string column2, RowStyle? rowStyle) {
			Column1 = column1;
			Column2 = column2;
			RowStyle = rowStyle;
		}

		public string Column1 { get; set; }
		public string Column2 { get; set; }
		public RowStyle? RowStyle { get; set; }
	}
}
