/*
 * Describes a point of sale by id, name and location, and nests an enum of transaction-save
 * outcomes.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
	public class POS
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public Location Location { get; set; }

		public enum SaveTransactionResult
		{
			Unsusccesstful,
			Timeout,
			Susccessful
		}
	}
}
