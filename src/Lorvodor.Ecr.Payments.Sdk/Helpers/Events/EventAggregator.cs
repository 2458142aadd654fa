/*
 * Type-keyed publish/subscribe. Handlers are stored per event type under a lock, and Publish calls
 * those registered for the type argument it is called with.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers.Events
{
    public class EventAggregator : IEventAggregator
    {
        /// <summary>
        /// Keys are exact types, so a handler subscribed for a base event type is not called when a
        /// derived type is published.
        /// </summary>
        private readonly Dictionary<Type, List<Delegate>> _subscribers = new Dictionary<Type, List<Delegate>>();

        public void Subscribe<TEvent>(Action<TEvent> onEventAction) where TEvent : EventBase
        {
            lock (_subscribers)
            {
                if (!_subscribers.TryGetValue(typeof(TEvent), out var actions))
                    _subscribers[typeof(TEvent)] = actions = new List<Delegate>();
                // Duplicates are kept: subscribing the same action twice calls it twice, and one
                // Unsubscribe removes a single copy.
                actions.Add(onEventAction);
            }
        }

        public void Unsubscribe<TEvent>(Action<TEvent> onEventAction) where TEvent : EventBase
        {
            lock (_subscribers)
            {
                if (_subscribers.TryGetValue(typeof(TEvent), out var actions))
                    actions.Remove(onEventAction);
            }
        }

        public void Publish<TEvent>(TEvent @event) where TEvent : EventBase
        {
            List<Delegate> actions;
            lock (_subscribers)
            {
                if (!_subscribers.TryGetValue(typeof(TEvent), out var subscribed)) return;
                // The list is copied under the lock and invoked outside it, so a handler can
                // subscribe or unsubscribe without deadlock. An exception from one handler stops
                // the ones after it.
                actions = subscribed.ToList();
            }
            foreach (Action<TEvent> action in actions)
                action(@event);
        }
    }
}
