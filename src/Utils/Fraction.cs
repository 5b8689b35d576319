/*
 * Approximates a double as Numerator/Denominator within accuracy: sign and whole part are split
 * off, a fractional part within accuracy of 0 or 1 rounds to a whole number, and otherwise lower
 * and upper bound fractions are narrowed until their mediant lies in range.
 */
namespace Quanorix.API.Utils
{
    /// <summary>
    /// A provider class to compute a fraction value from another value.
    /// </summary>
    public class Fraction
    {
        public int Numerator;
        public int Denominator;

        public Fraction(double value, double accuracy = 0.0004)
        {
            int sign = value < 0 ? -1 : 1;

            value = value < 0 ? -value : value;

            int wholenum = (int)value;

            value -= wholenum;

            double min = value - accuracy;
            if (min < 0) // The fraction is a whole number
            {
                Numerator = sign * wholenum;
                Denominator = 1;
                return;
            }

            double max = value + accuracy;
            if (max > 1) // the fraction is 1
            {
                Numerator = sign * (wholenum + 1);
                Denominator = 1;
                return;
            }

            int n = 0; // Counter numerator
            int x = 1; // Current numerator
            int y = 1; // Current denominator
            // Lower bound is n/x, starting at 0/1; upper bound is y/d, and 1/d is at least max.
            int d = (int)(1 / max); // Counter denominator
            while (true)
            {
                int tmp = (int)(((x * min) - n) / (y - (d * min)));
                if (tmp == 0)
                    break;
                n += tmp * y;
                x += tmp * d;

                tmp = (int)(((y - (d * max)) / ((x * max) - n)));
                if (tmp == 0)
                    break;
                y += tmp * n;
                d += tmp * x;
            }

            // Mediant of the bounds; e.g. 2.5 breaks at once with 0/1 and 1/1, giving 1/2, so 5/2.
            Denominator = x + d;
            Numerator = sign * ((wholenum * Denominator) + n + y);
        }
    }
}
