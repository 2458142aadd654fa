/*
 * Empty base that every event passed to the event aggregator has to derive from.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Helpers.Events
{
    public abstract class EventBase
    {
    }
}
