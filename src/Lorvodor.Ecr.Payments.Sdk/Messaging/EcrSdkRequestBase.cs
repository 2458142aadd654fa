/*
 * Empty abstract base that the cash-out and top-up requests derive from.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public abstract class EcrSdkRequestBase
    {

    }
}
