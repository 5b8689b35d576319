/*
 * Tests the shared EncoderManager singleton. It selects the active product by code, passes a
 * target and a period value to that product, looks up options by code or by supply voltage, clears
 * the active product when a code is unknown, and activates a product through a PIC product code.
 * Because every test works on the same instance, each one starts from SampleProduct.Connect or
 * Activate. Anything changed on shared objects, such as the period, the PIC product or the product
 * name, is put back in a finally block.
 */
using System.Linq;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using Quanorix.API.PicProduct;
using Quanorix.API.Product;
using Xunit;

namespace Quanorix.API.Tests
{
    public class EncoderManagerTests
    {
        [Fact]
        public void KeepsTheActiveProductWithItsTargetAndLuts()
        {
            SampleProduct.Connect();
            var manager = EncoderManager.Instance;

            manager.SetProduct(SampleProduct.Code);
            var product = manager.ActiveProduct;
            manager.SetTarget(product.Targets[0]);
            // The period lands on the shared target, so the finally block sets it back to 1000
            // before later tests read it.
            manager.SetTargetPeriodValue(500);
            try
            {
                Assert.Equal(SampleProduct.Name, product.Name);
                // The same target object must reach the first chip's RAM core configuration and
                // the max-speed option found for code 0x57.
                Assert.Same(product.Targets[0], product.Chips[0].MemoryMap.ConfigurationRAM.Core.Target);
                Assert.Same(product.Targets[0], manager.GetMaxSpeedOption(0x57, 0).Target);
                Assert.Equal(500, product.ActiveTarget.Tracks[0].PeriodValue);
            }
            finally
            {
                manager.SetTargetPeriodValue(1000);
            }
            // GetZeroLUT fills every entry with 4095 and GetDefaultLUT fills every entry with 0,
            // each tagged with its matching LUTOption.
            Assert.Equal(LUTOption.Zero, manager.GetZeroLUT().LUTOption);
            Assert.All(manager.GetZeroLUT().Entries, e => Assert.Equal(4095, e.HexValue));
            Assert.Equal(LUTOption.Default, manager.GetDefaultLUT().LUTOption);
            Assert.All(manager.GetDefaultLUT().Entries, e => Assert.Equal(0, e.HexValue));
        }

        [Fact]
        public void OptionsAreLookedUpByCodeOrByVoltage()
        {
            SampleProduct.Activate();
            var manager = EncoderManager.Instance;

            Assert.Equal(3, manager.GetOrientationOption(0x00, 0).Option);
            Assert.Equal(1000, manager.GetMaxSpeedOption(0x57, 0).MaxFrequency);
            Assert.Equal(8, manager.GetResolutionOption(0x05, 0).CPP);
            Assert.Equal(LUTOption.Custom, manager.GetLUTOption(0x08, 0));
            // The byte code 0x50 and the value 5.0 V must return the very same instance, not
            // merely an equal one.
            Assert.Same(manager.GetVoltageOption((byte)0x50, 0), manager.GetVoltageOption(5.0, 0));
            // Codes the sample product does not define, and a voltage such as 3.3 V that it lacks,
            // return null instead of throwing.
            Assert.Null(manager.GetOrientationOption(0x01, 0));
            Assert.Null(manager.GetMaxSpeedOption(0x58, 0));
            Assert.Null(manager.GetLUTOption(0xFF, 0));
            Assert.Null(manager.GetVoltageOption(3.3, 0));
        }

        [Fact]
        public void AnUnknownProductCodeThrowsAndClearsTheActiveProduct()
        {
            SampleProduct.Activate();

            // A failed lookup does not leave the earlier product in place; ActiveProduct ends up
            // null.
            Assert.Throws<EncoderTypeNotSupportedException>(() => EncoderManager.Instance.SetProduct(new ProductCode(0x0012, 0x01, 0x30, 0x02)));
            Assert.Null(EncoderManager.Instance.ActiveProduct);
        }

        [Fact]
        public void APicProductActivatesItsAttachedProduct()
        {
            var product = SampleProduct.Activate();
            try
            {
                // Activation through PIC code 4, 1, 3, 9 renames the attached product to
                // AP9600-000000, so the finally block clears the PIC product and restores the
                // name.
                EncoderManager.Instance.SetPicProduct(new PicProductCode(4, 1, 3, 9));

                Assert.Same(product, EncoderManager.Instance.ActiveProduct);
                Assert.Equal("AP9600-000000", product.Name);
                Assert.Equal(0, EncoderManager.Instance.DefaultActiveChipIndex);
            }
            finally
            {
                EncoderManager.Instance.NullActivePicProduct();
                product.Name = SampleProduct.Name;
            }
        }

        [Fact]
        public void ACoreConfigurationIsCopiedWithoutAnActivePicProduct()
        {
            SampleProduct.Activate();
            var ram = new CoreEncoderConfiguration(ConfigurationLocation.RAM);

            // The source is UNDEFINED and carries only a voltage, yet with no active PIC product
            // the RAM copy still takes it and reports 3.3 V.
            ram.CopyFrom(new CoreEncoderConfiguration(ConfigurationLocation.UNDEFINED) { Voltage = new VoltageOption(0x33, 3) });

            Assert.Equal(3.3, ram.Voltage.Voltage);
        }

        [Fact]
        public void AnOptionEqualsNullOnlyWhenItIsNull()
        {
            VoltageOption none = null, five = new VoltageOption(0x50, 5);

            // The overloaded operators have to accept a null left operand without throwing, and
            // two options built separately with the same arguments compare equal.
            Assert.True(none == null);
            Assert.False(none != null);
            Assert.False(none == five);
            Assert.True(none != five);
            Assert.False(five == null);
            Assert.True(five == new VoltageOption(0x50, 5));
        }
    }
}
