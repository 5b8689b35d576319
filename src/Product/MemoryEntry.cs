using csem.DataBinding;

namespace Quanorix.API.Product
{
  public class MemoryEntry : NotifyPropertyChanged
  {
    public string Label { get; private set; } = "Not defined label";
    /// <summary>
    /// 0xFFFF as RAM address means the entry has no RAM location; data bytes default to 0xFF.
    /// </summary>
    public MemoryEntry(string label,
          ushort otpAddress,
          ushort ramAddress = 0xFFFF,
          byte data = 0xFF,
          byte ramData = 0xFF) : base()
    {
      Label = label;
      OTPAddress = otpAddress;
      RAMAddress = ramAddress;
      Data = data;
      RAMData = ramData;
    }

    /// <summary>
    /// Memory address in encoder OTP.
    /// </summary>
    [System.ComponentModel.DisplayName("OTP addr.")]
    public ushort OTPAddress { get; private set; }

    /// <summary>
    /// Memory address in encoder RAM.
    /// </summary>
    public ushort RAMAddress { get; private set; }

    /// <summary>
    /// False only for the 0xFFFF marker.
    /// </summary>
    public bool IsRAMAddressValid { get => !RAMAddress.Equals(0xFFFF); }

    private byte _data = 0xFF;
    public byte Data
    {
      get => _data;
      set => ChangeProperty(ref _data, value, nameof(Data));
    }

    private byte _ramdata = 0xFF;
    public byte RAMData
    {
      get => _ramdata;
      set => ChangeProperty(ref _ramdata, value, nameof(RAMData));
    }

    public override string ToString()
    {
      // Data is printed with four hex digits although it is one byte, e.g. 0x00AB.
      return this.Label + " - OTP:0x" + this.OTPAddress.ToString("X4") + " - Data:0x" + this.Data.ToString("X4");
    }

    /// <summary>
    /// Makes a copy of the memory entry
    /// </summary>
    /// <returns>A copy of the memory entry</returns>
    public MemoryEntry Copy()
    {
      // The copy starts without change listeners of the original.
      return new MemoryEntry(Label, OTPAddress, RAMAddress, Data, RAMData);
    }
  }
}
