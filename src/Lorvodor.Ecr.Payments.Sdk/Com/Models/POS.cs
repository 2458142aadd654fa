/*
 * Identifies a point of sale by id, name and location name.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class POS
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string LocationName { get; set; }
	}
}
