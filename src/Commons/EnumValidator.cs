/*
 * Passes through an int that TEnum defines and otherwise returns TEnum's first value in
 * Enum.GetValues order, or 0 for an empty enum; TEnum's underlying type must be int for both the
 * check and the (int) unboxing.
 */
using System;

namespace TraceTrainerNet8.Commons
{
    public class EnumValidator
    {
        public static int GetValidEnumValue<TEnum>(int value) where TEnum : Enum
        {
            // 检查值是否在枚举中定义
            if (Enum.IsDefined(typeof(TEnum), value))
            {
                return value;
            }

            // 如果值不在枚举中，返回枚举的默认值（假设第一个值是默认值）
            Array enumValues = Enum.GetValues(typeof(TEnum));
            if (enumValues.Length > 0)
            {
                return (int)enumValues.GetValue(0);
            }

            // 如果枚举为空，返回默认值
            return default(int);
        }
    }
}
