/*
 * Print command for a two-column row that carries a ForceTwoColumns flag alongside the column
 * texts and optional style; its type is always AddTwoColumnRowSplittable.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddTwoColumnRowSplittableCommand : IPrintDocumentCommand
	{
		public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddTwoColumnRowSplittable; } }
		/// <summary>
		/// The style defaults to null and forceTwoColumns defaults to false.
		/// </summary>
		public AddTwoColumnRowSplittableCommand(string column1, string column2, RowStyle? rowStyle = null, bool forceTwoColumns = false) {
			Column1 = column1;
			Column2 = column2;
			RowStyle = rowStyle;
			ForceTwoColumns = forceTwoColumns;
		}

		public string Column1 { get; set; }
		public string Column2 { get; set; }
		public RowStyle? RowStyle { get; set; }
		public bool ForceTwoColumns { get; set; }
	}
}
