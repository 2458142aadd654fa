/*
 * User with an id, a name and a separate display name.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class User
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string DisplayName { get; set; }
	}
}
