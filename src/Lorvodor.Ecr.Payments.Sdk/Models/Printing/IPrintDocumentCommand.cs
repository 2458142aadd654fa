/*
 * A print command that reports its kind through PrintDocumentComandType.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models.Printing
{
	public interface IPrintDocumentCommand
	{
		PrintDocumentCommandType PrintDocumentComandType { get; }
	}
}
