/*
 * Holds print commands in a list that the constructor creates empty, plus a RowLength that only
 * this class can set.
 */
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing
{
	public class PrintDocument
	{
		public PrintDocument() {
			Commands = new List<IPrintDocumentCommand>();
		}

		public int RowLength { get; private set; }
		public List<IPrintDocumentCommand> Commands { get; set; }
	}
}
