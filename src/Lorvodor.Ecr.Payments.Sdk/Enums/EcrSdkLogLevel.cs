/*
 * Six log levels: Debug (0) up to Fatal (4), then KEKS_ERR (5).
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum EcrSdkLogLevel
    {
        Debug,
        Information,
        Warning,
        Error,
        Fatal,
        KEKS_ERR
    }
}
