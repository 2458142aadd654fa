/*
 * Three row alignments: Left (0, the default), Center and Right.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum RowAlign
    {
        Left,
        Center,
        Right
    }
}
