/*
 * Kinds of print command; the members take the values 0 through 10 in the order declared.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing
{
	public enum PrintDocumentCommandType
	{
		AddTextRow,
		AddTextWithWordWrap,
		AddRowsWithWordWrap,
		AddTwoColumnRow,
		AddTwoColumnRowSplittable,
		AddTable,
		AddDashRow,
		AddSpace,
		AddNewLine,
		AddImage,
		AddQrCode
	}
}
