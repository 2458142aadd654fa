/*
 * Logging callback: a level and a message, with optional extra data and an optional exception.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using System;

namespace Lorvodor.Ecr.Payments.Sdk
{
    public delegate void EcrSdkLogFactory(EcrSdkLogLevel logLevel, string logMessage, object exceptionData = null, Exception exception = null);
}
