/*
 * Two printer modes; Text is 0, the default, Graphics is 1.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum PrinterConfigurationType
    {
        Text,
        Graphics
    }
}
