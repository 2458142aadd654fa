/*
 * Plain product record with an integer id, a name, a description and two code strings.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public string ExternalCode { get; set; }
    }
}
