/*
 * Simple user record with an id, a name and a display name.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
