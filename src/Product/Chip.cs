/*
 * Holds the per-chip state of a product: a one-based position derived from a zero-based index, the
 * configuration options and constants tables, and a memory map. Assigning the memory map stamps
 * the owning product's name onto its three configurations and raises change notifications. Display
 * is enabled for the default active chip, or for every chip when the active product is not an IT
 * sensor.
 */
using csem.DataBinding;
using Quanorix.API.Hardware;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Quanorix.API.Product
{
	public class Chip : NotifyPropertyChanged
	{
		Product _product;
    int _chipNbrInDevice;
    Quanorix.API.Product.MemoryMapping _memMap;
		public Chip(Product product, int index) : base()
		{
			_product = product;
      // The stored number is one-based and ChipIndex subtracts one again, so index 0 gives
      // ChipNbrInDevice 1 and ChipIndex 0.
      _chipNbrInDevice = index + 1;
    }
    public int ChipNbrInDevice { get => _chipNbrInDevice; }
    public int ChipIndex { get => _chipNbrInDevice - 1; }
    public bool EnableDisplay
    {
      // When there is no active product, the null-coalescing default of true makes the second term
      // false, so only the default active chip displays.
      get => (ChipIndex == EncoderManager.Instance.DefaultActiveChipIndex) || !(EncoderManager.Instance.ActiveProduct?.Code.IsITSensor ?? true);
    }
    public Dictionary<Definitions.ConfigurationEnum, List<ConfigurationOption>> ConfigurationOptions { get; private set; } = new Dictionary<Definitions.ConfigurationEnum, List<ConfigurationOption>>();

    /// <summary>
    /// Constants read from the product file.
    /// </summary>
    [Category("Constants")]
    [Description("Constants read from the product file.")]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public Dictionary<Product.ConstantsEnum, UInt16> Constants { get; private set; } = new Dictionary<Product.ConstantsEnum, UInt16>();


    [Browsable(false)]
    public Quanorix.API.Product.MemoryMapping MemoryMap
    {
      get => _memMap;
      set
      {
        ChangeProperty(ref _memMap, value, nameof(MemoryMap));
				MemoryMap.ConfigurationFirstChoice.EncoderType = _product.Name;
				MemoryMap.ConfigurationOTP.EncoderType = _product.Name;
				MemoryMap.ConfigurationRAM.EncoderType = _product.Name;
        // MemoryMapDefined is computed from the field, so its change has to be announced
        // separately after the map is replaced.
        RaisePropertyChanged(nameof(MemoryMapDefined));
			}
    }

    [Category("Dependencies")]
    public bool MemoryMapDefined { get => _memMap != null; }
  }
}
