using System.Collections.Generic;
using System.Reflection.Emit;

namespace Privobex
{
    /// <summary>
    /// Extension methods that every Privobex namespace sees without a using directive.
    /// </summary>
    public static class PrivobexExtensions
    {
        /// <summary>
        /// Returns the other string when this one is null or empty.
        /// </summary>
        public static string CoalesceString(this string value, string otherValue) => string.IsNullOrEmpty(value) ? otherValue : value;

        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Emits the shortest instruction that pushes the value.
        /// </summary>
        public static void EmitLoadInt32(this ILGenerator il, int value)
        {
            if (value >= -1 && value <= 8)
                il.Emit(new[] { OpCodes.Ldc_I4_M1, OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3, OpCodes.Ldc_I4_4, OpCodes.Ldc_I4_5, OpCodes.Ldc_I4_6, OpCodes.Ldc_I4_7, OpCodes.Ldc_I4_8 }[value + 1]);
            else if (value >= sbyte.MinValue && value <= sbyte.MaxValue)
                il.Emit(OpCodes.Ldc_I4_S, (sbyte)value);
            else
                il.Emit(OpCodes.Ldc_I4, value);
        }
    }
}
