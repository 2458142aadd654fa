/*
 * Class attribute holding the identifier string given to its constructor, which cannot be changed
 * afterwards.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EcrResponseIdentifierAttribute : Attribute
    {
        public EcrResponseIdentifierAttribute(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }
    }
}
