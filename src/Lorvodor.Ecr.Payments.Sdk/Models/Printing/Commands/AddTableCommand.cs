/*
 * Describes a table to print: a total width, columns that each have header text, relative width,
 * alignment and optional style, and rows of string cells.
 */
using System;
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands
{
	public class AddTableCommand : IPrintDocumentCommand
	{
		public PrintDocumentCommandType PrintDocumentComandType { get { return PrintDocumentCommandType.AddTable; } }

		public int TableWidth { get; set; }
		public List<TableColumn> Columns { get; set; }
		public List<TableRow> Rows { get; set; }

		/// <summary>
		/// Both lists start empty, so Columns and Rows are never null right after construction.
		/// </summary>
		public AddTableCommand(int width) {
			TableWidth = width;
            Columns = new List<TableColumn>();
            Rows = new List<TableRow>();
        }
	}
	
	public class TableColumn
	{
		public string Text { get; set; }
		public int RelativeWidth { get; set; }
		public RowAlign RowAlign { get; set; }
		public RowStyle? RowStyle { get; set; }



	}
	
	public class TableRow
	{
		public List<string> Cells { get; set; }
		/// <summary>
		/// Fills the row with cellCount empty strings so any index below cellCount can be assigned
		/// directly. For example, 3 gives three "" cells, and zero or a negative count gives an
		/// empty list.
		/// </summary>
		public TableRow(int cellCount)
		{
			Cells = new List<string>();
			for(int i = 0; i < cellCount; i++){
				Cells.Add(String.Empty);
			}
		}
		
	}
	
}
