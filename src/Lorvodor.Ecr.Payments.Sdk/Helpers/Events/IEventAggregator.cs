/*
 * Subscribe, unsubscribe and publish for events derived from EventBase, with handlers keyed by
 * event type.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers.Events
{
    public interface IEventAggregator
    {
        void Subscribe<TEvent>(Action<TEvent> onEventAction) where TEvent : EventBase;
        void Unsubscribe<TEvent>(Action<TEvent> onEventAction) where TEvent : EventBase;
        void Publish<TEvent>(TEvent @event) where TEvent : EventBase;
    }
}
