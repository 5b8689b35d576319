/*
 * Loads products and pic products from the sample definition texts and checks what the parsers
 * derive: chip version, product code, chips, memory map, test sequence, the target's track with
 * its standard LUTs, and the pic code. Load connects to the sample databases first and takes the
 * product, limit and memory texts separately, so a test can alter one text, as the IO-config case
 * does with the memory text, and see its effect on the result.
 */
using System.IO;
using System.Linq;
using Quanorix.API.Definitions;
using Quanorix.API.FileImport;
using Quanorix.API.Product;
using Quanorix.API.Test;
using Xunit;

namespace Quanorix.API.Tests
{
    public class ProductTests
    {
        static Product.Product Load(string memoryText)
        {
            SampleProduct.Connect();
            return Product.Product.CreateFromDB(7, SampleProduct.Name, File.ReadAllText(SampleProduct.ProductFile),
                File.ReadAllText(SampleProduct.LimitFile), memoryText);
        }

        [Fact]
        public void LoadsAProductAndAPicProductFromTheirDefinitionTexts()
        {
            var product = Load(File.ReadAllText(SampleProduct.MemoryFile));

            Assert.Equal(ChipVersion.V4A, product.ChipVersion);
            Assert.Equal(SampleProduct.Code, product.Code);
            Assert.Equal(5, Assert.Single(product.Chips).ConfigurationOptions.Count);
            Assert.Equal(0x200, product.Chips[0].MemoryMap.MemoryEntries.Count);
            Assert.Equal(new[] { typeof(SupplyTest), typeof(CommunicationTest) }, product.Sequence.Tests.Select(t => t.GetType()));
            var track = Assert.IsType<Scale>(Assert.Single(product.Targets)).Tracks.Single();
            Assert.Equal(1000, track.PeriodValue);
            Assert.Equal(LUTOption.AccordingScaleAG300, track.StandardLUTs["LUT_CM0_APMT_AG300"].LUTOption);
            // StdLut stores 10 sin(2 pi i / 256) degrees, so entry 64 is 10 sin(pi / 2) = 10.
            Assert.Equal(10, track.StandardLUTs["LUT_CM0_APMT_AG300"].Entries[64].Angle, 1);
            // SampleProduct.Connect fills only the AG300 column of the track row, so the AG100 LUT
            // is null.
            Assert.Null(track.StandardLUTs["LUT_CM0_APMT_AG100"]);

            var pic = PicProduct.PicProduct.CreateFromDb(3, "AP9600-000000", 7, File.ReadAllText(SampleProduct.PicProductFile));
            Assert.Equal(SampleProduct.PicCode, pic.Code);
            Assert.Equal(0, pic.GetDefaultActiveChipIndex());
        }

        [Theory]
        [InlineData("0xFF", 0x01)]
        [InlineData("0x02", 0x02)]
        public void TheProductCodeTakesTheIOConfigFromC2UnlessItIsUnburned(string c2, byte io)
        {
            // Only the C2 line of the memory text changes; with 0xFF (unburned) the code keeps
            // 0x01, the C1 value at 0x213, and with 0x02 it takes the C2 value.
            string memory = File.ReadAllText(SampleProduct.MemoryFile).Replace("IOConfigCtrl_C2\t0x03D0\t\t0xFF", "IOConfigCtrl_C2\t0x03D0\t\t" + c2);

            Assert.Equal(io, Load(memory).Code.IOConfigCtrl1);
        }

        [Fact]
        public void CodesOfOneAndTwoChipsDifferAndThePicRamStringKeepsItsFieldWidths()
        {
            // Both orders are compared so inequality holds whichever code is the receiver.
            Assert.NotEqual(SampleProduct.Code, SampleProduct.TwinCode);
            Assert.NotEqual(SampleProduct.TwinCode, SampleProduct.Code);

            SampleProduct.Connect();
            var pic = PicProduct.PicProduct.CreateFromDb(3, "AP9600-000000", 7, File.ReadAllText(SampleProduct.PicProductFile));
            var active = Hardware.EncoderManager.Instance.ActiveProduct;
            // The string is read with no active product; the finally restores the one active
            // before, so later tests keep it.
            Hardware.EncoderManager.Instance.NullActiveProduct();
            try
            {
                Assert.Equal("AP9600-000010", pic.RamConfigurationString);
            }
            finally
            {
                Hardware.EncoderManager.Instance.SetProduct(active);
            }
        }

        /// <summary>The readers on plain definition texts: blank lines in a product text, and a memory file read by its name.</summary>
        [Fact]
        public void ReadersSkipBlankLinesAndKeepAFileReadByName()
        {
            SampleProduct.Connect();
            // A leading newline and a blank line before MAPPING must not change the code or the
            // single target.
            string text = "\n" + File.ReadAllText(SampleProduct.ProductFile).Replace("MAPPING", "\nMAPPING");
            var product = Product.Product.CreateFromDB(7, SampleProduct.Name, text, File.ReadAllText(SampleProduct.LimitFile), File.ReadAllText(SampleProduct.MemoryFile));
            Assert.Equal(SampleProduct.Code, product.Code);
            Assert.Single(product.Targets);

            var memory = new MemoryFileReader().Read(SampleProduct.MemoryFile);
            Assert.Equal(File.ReadAllText(SampleProduct.MemoryFile), memory.DataString);
            // 0x213 is the IO config C1 byte, 0x01 in the sample memory.
            Assert.Equal(0x01, memory.MemoryEntries[0x213].Data);
        }
    }
}
