// Stand-in for the galverex extensions (an outside library that no registry serves): the one
// extension method the project calls.
using System;
using System.ComponentModel;
using System.Reflection;

namespace galverex.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>The DescriptionAttribute text of the enum value, else its name.</summary>
        public static string ToDescriptionString(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
