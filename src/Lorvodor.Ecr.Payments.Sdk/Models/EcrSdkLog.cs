/*
 * Carries one log entry: its time, level and message, plus an optional attached object and an
 * exception's message and stack trace.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class EcrSdkLog
    {
        public DateTime DateTime { get; set; }
        public EcrSdkLogLevel Level { get; set; }
        public string Message { get; set; }
        public object LogObject { get; set; }
        public string ExceptionMessage { get; set; }
        public string StackTrace { get; set; }
    }    
}
