/*
 * Two row styles, Bold and X2; Bold is 0, so the default.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum RowStyle
    {
        Bold,
        X2
    }
}
