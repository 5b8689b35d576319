/*
 * Checks EncoderLUT as a table of 256 twelve-bit values. It loads text files in degree, decimal or
 * hex form through the FromTXT helper, packs the table into OTP bytes and reads it back, keeps a
 * copy's entries apart from its source's, and rejects a wrong line count. The last theory maps
 * standard LUT names to an option code and an air-gap range.
 */
using System;
using System.IO;
using System.Linq;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using Quanorix.API.Product;
using Xunit;

namespace Quanorix.API.Tests
{
    public class EncoderLUTTests
    {
        /// <summary>
        /// Writes a "LUT" line, the format name and then the values, so a full table is 258 lines,
        /// and loads that file into a FILE-located LUT.
        /// </summary>
        static EncoderLUT FromTXT(string format, string[] values)
        {
            string file = Path.Combine(SampleProduct.NewDirectory(), "lut.txt");
            File.WriteAllLines(file, new[] { "LUT", format }.Concat(values));
            var lut = new EncoderLUT(ConfigurationLocation.FILE);
            lut.FromTXT(file);
            return lut;
        }

        [Fact]
        public void ALutTextPacksIntoOtpBytesAndBack()
        {
            // Entry i is i * 0x123 kept to 12 bits, so the first entries are 0x123, 0x246 and
            // 0x369, each written as three hex digits.
            var lut = FromTXT("hex", Enumerable.Range(1, 256).Select(i => (i * 0x123 & 0xFFF).ToString("X3")).ToArray());

            byte[] otp = lut.ToOTPDataArray();
            var back = new EncoderLUT(ConfigurationLocation.OTP);
            back.FromOTPDataArray(otp);

            // 0x123 and 0x246 become 0x23, 0x46 and then 0x21, a byte holding both high nibbles;
            // 256 entries at 12 bits fill 384 bytes, which is 0x180.
            Assert.Equal(new byte[] { 0x23, 0x46, 0x21 }, otp.Take(3));
            Assert.Equal(0x180, otp.Length);
            Assert.Equal(lut.Entries.Select(e => e.HexValue), back.Entries.Select(e => e.HexValue));
        }

        [Fact]
        public void ALutCopiedFromAnotherKeepsItsOwnEntries()
        {
            var ram = new EncoderLUT(ConfigurationLocation.RAM);
            var otp = new EncoderLUT(ConfigurationLocation.OTP);
            otp.CopyFrom(ram);

            // Zeros loaded into the copy must not reach the source, whose entries have to stay at
            // 4095.
            otp.FromOTPDataArray(new byte[0x180]);

            Assert.All(ram.Entries, e => Assert.Equal(4095, e.HexValue));
            Assert.All(otp.Entries, e => Assert.Equal(0, e.HexValue));
        }

        [Theory]
        [InlineData("deg", "0.5", 0x017)]
        [InlineData("dec", "-2", 0xFFE)]
        [InlineData("hex", "7FF", 0x7FF)]
        public void ALutTextIsReadInDegreesDecimalOrHex(string format, string value, int hex)
        {
            // A decimal -2 is stored as 0xFFE, the 12-bit two's complement 4096 - 2 = 4094.
            var lut = FromTXT(format, Enumerable.Repeat(value, 256).ToArray());

            Assert.All(lut.Entries, e => Assert.Equal(hex, e.HexValue));
        }

        [Fact]
        public void ALutTextWithAWrongLineCountIsRejected()
        {
            // xUnit's Assert.Throws matches the exact type, so the loader has to throw a plain
            // Exception; 255 values are one short of 256.
            var e = Assert.Throws<Exception>(() => FromTXT("dec", Enumerable.Repeat("1", 255).ToArray()));

            Assert.Equal("Invalid line count for LUT text file.", e.Message);
        }

        [Theory]
        [InlineData("LUT_CM4_APNT1_AG100", LUTOptionCodeEnum.ACCORDING_SCALE_AG100, AirGapRangeEnum.R100UM)]
        [InlineData("LUT_CM0_APMT_AG300", LUTOptionCodeEnum.ACCORDING_SCALE_AG300, AirGapRangeEnum.R300UM)]
        [InlineData("LUT_CMA_ROT180_AG500", LUTOptionCodeEnum.ACCORDING_SCALE_ROT180_AG500, AirGapRangeEnum.R500UM)]
        public void StandardLutNamesGiveTheirOptionAndAirGap(string name, LUTOptionCodeEnum code, AirGapRangeEnum airGap)
        {
            Assert.Equal(code, StdLutDefinitions.GetLutOptionCode(name));
            Assert.Equal((short)code, StdLutDefinitions.GetLutOption(name).Code);
            Assert.Equal(airGap, StdLutDefinitions.GetAirGapRange(name));
        }
    }
}
