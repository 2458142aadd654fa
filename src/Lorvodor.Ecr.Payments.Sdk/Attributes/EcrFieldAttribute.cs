/*
 * Marks a property as a field of an ECR message: its ordinal, length, left padding, field
 * separators and identifiers. Ordinal defaults to int.MaxValue, and the separator is on with
 * multiplier 1 unless set otherwise.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EcrFieldAttribute : Attribute
    {
        public int Ordinal { get; set; } = int.MaxValue;
        public int Length { get; set; }
        public bool UseFieldSeparator { get; set; } = true;
        public int FieldSeparatorMultiplier { get; set; } = 1;
        public bool PadLeft { get; set; }
        public char LeftPaddingCharacter { get; set; }
        public string Identifier { get; set; }
        public bool Subfield { get; set; }
        public string SubfieldIdentifier { get; set; }
    }
}
