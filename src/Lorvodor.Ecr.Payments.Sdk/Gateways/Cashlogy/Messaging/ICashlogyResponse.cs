/*
 * An empty marker interface; implementing it adds no members.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Messaging
{
  public interface ICashlogyResponse
  {
  }
}
