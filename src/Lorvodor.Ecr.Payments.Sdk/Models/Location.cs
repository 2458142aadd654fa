/*
 * Data holder with a single Name string.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class Location
    {
        public string Name { get; set; }
    }
}
