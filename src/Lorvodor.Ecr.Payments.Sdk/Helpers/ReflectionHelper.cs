using System;
using System.Linq;
using System.Reflection;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    public static class ReflectionHelper
    {
        /// <summary>
        /// Returns the name of the constant of <paramref name="type"/> whose value is <paramref name="value"/>, or null.
        /// </summary>
        public static string FindConstantName<T>(Type type, T value)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(f => f.IsLiteral && f.FieldType == typeof(T) && Equals(f.GetRawConstantValue(), value))
                .Select(f => f.Name)
                .FirstOrDefault();
        }
    }
}
