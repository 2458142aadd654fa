using System;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Tries to mapt TSource enum to TTarget enum based on numeric value of the enum.
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TTarget"></typeparam>
        /// <param name="sourceEnum"></param>
        /// <param name="targetEnum"></param>
        /// <returns>Returns falue indicating if mapping succeeded. If return value is false then this method doesn't throw exception because TSource enum doesn't exist in TTarget enum.</returns>
        public static bool TryMap<TSource, TTarget>(TSource sourceEnum, out TTarget targetEnum) where TSource : Enum where TTarget : Enum
        {
            if (Enum.IsDefined(typeof(TTarget), Convert.ToInt32(sourceEnum)))
            {
                targetEnum = (TTarget)Enum.ToObject(typeof(TTarget), sourceEnum);
                return true;
            }

            targetEnum = default(TTarget);

            return false;
        }
    }
}
