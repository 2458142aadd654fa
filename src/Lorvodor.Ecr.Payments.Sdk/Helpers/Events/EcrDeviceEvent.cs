/*
 * A device event with a kind and an optional message. Each instance gets a new Guid and the local
 * creation time, and all its properties are read-only.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers.Events
{
    public class EcrDeviceEvent : EventBase
    {
        public EcrDeviceEvent(EcrDeviceEventType type) : this(type, null)
        {
        }

        public EcrDeviceEvent(EcrDeviceEventType type, string message)
        {
            EventId = Guid.NewGuid();
            Timestamp = DateTime.Now;
            Type = type;
            Message = message;
        }

        public Guid EventId { get; }
        public DateTime Timestamp { get; }
        public EcrDeviceEventType Type { get; }
        public string Message { get; }
    }
}
