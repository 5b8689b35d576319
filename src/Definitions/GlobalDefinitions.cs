/*
 * Collects shared helpers: string, enum and numeric extension methods, fixed scale factors and
 * voltage and current limits, and checks of which program started the process. The Mod helpers
 * wrap a value into a range, and ModToSigned builds on Mod to center that range on zero.
 */
namespace Quanorix.API.Definitions
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;

    public static class QuanorixExtensions
    {
        public static bool IsValidComport(this string comPort)
        {
            if(string.IsNullOrWhiteSpace(comPort)) return false;
            // Surrounding white space is trimmed, so " com3 " matches; other text around the port
            // name, as in "COM3 x", does not.
            return Regex.IsMatch(comPort.Trim().ToUpper(), @"^COM\d+$");
        }

        /// <summary>
        /// Returns null when T is not an enum. Otherwise it starts from the value's name and
        /// replaces it with the first DescriptionAttribute on the matching field. A value with no
        /// named field, such as an undefined number, keeps its ToString text.
        /// </summary>
        public static string GetDescription<T>(this T enumValue)
            where T : struct, System.IConvertible
        {
            if (!typeof(T).IsEnum)
                return null;

            var description = enumValue.ToString();
            var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());

            if (fieldInfo != null)
            {
                var attrs = fieldInfo.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);
                if (attrs != null && attrs.Length > 0)
                    description = ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
            }

            return description;
        }

        /// <summary>
        /// Population deviation: the sum of squared offsets is divided by Count, not Count minus
        /// one. For {1, 3} the average is 2, the squares sum to 2, and 2 / 2 = 1, so the result is
        /// 1. An empty sequence makes Average throw, and the sequence is enumerated three times.
        /// </summary>
        public static double StDev(this IEnumerable<double> sequence)
        {
            var average = sequence.Average();
            var sumOfSquares = sequence.Sum(d => System.Math.Pow(d - average, 2));
            return System.Math.Sqrt(sumOfSquares / sequence.Count());
        }

        /// <summary>
        /// Adding divider after the first % lifts a negative remainder into range: Mod(-1, 4) = (-1
        /// + 4) % 4 = 3.
        /// </summary>
        public static int Mod(int dividend, int divider)
        {
            //always returns positive result
            return (dividend % divider + divider) % divider;
        }

        public static double Mod(this double dividend, int divider)
        {
            return (dividend % divider + divider) % divider;
        }

        /// <summary>
        /// Shifts by half the divider, wraps, then shifts back, giving a result in [-divider/2,
        /// divider/2). For example, ModToSigned(3, 4) = Mod(5, 4) - 2 = -1, and ModToSigned(2, 4) =
        /// -2.
        /// </summary>
        public static int ModToSigned(this int dividend, int divider)
        {
            //assumes that divider is positive and even
            //input is any int
            return Mod(dividend + divider / 2, divider) - divider / 2;
        }

        /// <summary>
        /// Same shift as the int overload, with divider / 2 done in integer division: 350.0 with
        /// 360 gives Mod(530, 360) - 180 = -10.
        /// </summary>
        public static double ModToSigned(this double dividend, int divider)
        {
            return Mod(dividend + divider / 2, divider) - divider / 2;
        }
    }

    public static class GlobalDefinitions
    {
        public const double BOOSTER_MULTI = 0.077921;
        public const double SUPPLY_V_MULTI = 0.009748;
        public const double SUPPLY_A_MULTI = 0.09765625;
        public const double VDD_MULTI = 0.03125;
        public static bool IsPanelTestSW
        {
            // Decided by a substring of the entry assembly's full name, so the answer depends on
            // which executable started the process.
            get { return Assembly.GetEntryAssembly().FullName.Contains("PanelTestSW"); }
        }

        public static bool IsAssist
        {
            // True whenever the entry assembly name matches neither test program.
            get { return !IsPanelTestSW && !IsPCBTestSW; }
        }
        public static bool IsPCBTestSW
        {
            get { return Assembly.GetEntryAssembly().FullName.Contains("PCBTestSW"); }
        }

        /// <summary>
        /// Any chip version other than V4A and V4B maps to 0x00.
        /// </summary>
        public static byte ChipVersionCode(ChipVersion chiprev)
        {
            switch (chiprev)
            {
                case ChipVersion.V4A:
                    return 0x30;
                case ChipVersion.V4B:
                    return 0x31;
                default:
                    return 0x00;
            }
        }

        public static double VDD2V_MIN_VOLTAGE = 1.8;   // 1.8V < VDD << 2.2V
        public static double VDD2V_MAX_VOLTAGE = 2.2;
        public static double MIN_CURRENT = 0.00001;     // VDD2V_I > 0.00001
        public static double MAX_CURRENT = 6;           // VDD2V_I < 6
        
        public static double VDD3V_MIN_VOLTAGE = 2.9;   // 2.9V < VDD << 3.1V
        public static double VDD3V_MAX_VOLTAGE = 3.1;
    }
}
