/*
 * Checks that Fraction turns a double into a numerator and a denominator, with the sign kept on
 * the numerator and values within a few ten-thousandths of an integer rounded to that integer.
 */
using Quanorix.API.Utils;
using Xunit;

namespace Quanorix.API.Tests
{
    public class FractionTests
    {
        [Theory]
        [InlineData(0.75, 3, 4)]
        [InlineData(-1.5, -3, 2)]
        [InlineData(2.0003, 2, 1)]
        [InlineData(2.9998, 3, 1)]
        public void ApproximatesValueByFraction(double value, int numerator, int denominator)
        {
            var fraction = new Fraction(value);

            Assert.Equal(numerator, fraction.Numerator);
            Assert.Equal(denominator, fraction.Denominator);
        }
    }
}
