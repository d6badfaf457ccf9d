// Stand-in for the maker's shared helpers library (Shared.Helpers).
using System;
using System.ComponentModel;

namespace Shared.Helpers
{
    public static class EnumHelperStatic
    {
        /// <summary>
        /// The value's [Description] text, else its name.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? name;
        }
    }
}
