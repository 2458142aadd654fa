/*
 * Two font types; Regular is 0, the default, then X2.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum FontType
    {
        Regular,
        X2
    }
}
