/*
 * Returns the Name of the DisplayAttribute on an enum value's field, falling back to ToString(). A
 * combined flags value such as "A, B" matches no field and so falls back.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace PrilaLix
{
    public static class EnumExtensions
    {
        public static string GetDisplayName(this Enum enumValue)
        {
            Type enumType = enumValue.GetType();
            return enumType.GetMember(enumValue.ToString())
                .Where(x => x.MemberType == MemberTypes.Field && ((FieldInfo)x).FieldType == enumType)
                .FirstOrDefault()?
                .GetCustomAttribute<DisplayAttribute>()?
                .Name ?? enumValue.ToString();
        }
    }
}
