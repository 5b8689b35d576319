/*
 * Holds one chip's OTP memory image as entries keyed by address, plus a fixed set of twelve RAM
 * parameter entries, and converts between those raw bytes and three encoder configurations: first
 * choice, OTP and RAM. The Update methods read the entries and decode orientation, speed,
 * resolution, voltage, LUT and serial-number fields. They resolve option objects through
 * EncoderManager for this chip index and mark which OTP ranges are still all 0xFF and so writable.
 * The Create…Script methods work the other way: they write configuration values back into the
 * entries and return address/value pairs for a RAM or OTP write, with a different address layout
 * for a PIC module. CreateCoreScript builds on the ShadowData arrays that UpdateCoreConfigurations
 * decodes, and CreateSNScript builds on the CanWrite flags set by UpdateSNConfiguration.
 */
using System;
using System.Collections.Generic;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;

namespace Quanorix.API.Product
{
  public class MemoryMapping : DataBlob
  {
    /// <summary>
    /// Most readers below index this dictionary directly, so an absent address throws
    /// KeyNotFoundException. Only GetLUTData and the enable-bit and coil-mode properties check
    /// ContainsKey first.
    /// </summary>
    public Dictionary<ushort, MemoryEntry> MemoryEntries { get; set; } = new Dictionary<ushort, MemoryEntry>();
    /// <summary>
    /// The three configuration objects are created once here, and the Update and Create methods
    /// change their contents in place rather than replacing them.
    /// </summary>
    private EncoderConfiguration _fcConfig = new EncoderConfiguration(ConfigurationLocation.FIRST_CHOICE);
    public EncoderConfiguration ConfigurationFirstChoice
    {
      get { return _fcConfig; }
      private set { ChangeProperty(ref _fcConfig, value); }
    }
    private EncoderConfiguration _otpConfig = new EncoderConfiguration(ConfigurationLocation.OTP);
    public EncoderConfiguration ConfigurationOTP
    {
      get { return _otpConfig; }
      private set { ChangeProperty(ref _otpConfig, value); }
    }
    private EncoderConfiguration _ramConfig = new EncoderConfiguration(ConfigurationLocation.RAM);
    public EncoderConfiguration ConfigurationRAM
    {
      get { return _ramConfig; }
      private set { ChangeProperty(ref _ramConfig, value); }
    }

    /// <summary>
    /// This contains a list of the RAM configuration bytes (Addressable bytes only). 
    /// The list is initialized in constructor and will be filled with live data.
    /// </summary>
    public Dictionary<ushort, MemoryEntry> RAMConfigEntries { get; set; } = new Dictionary<ushort, MemoryEntry>();

    /// <summary>
    /// The chip this image belongs to. It is passed to every EncoderManager option lookup and
    /// carried over by Copy.
    /// </summary>
    private int _chipIndex;

    public MemoryMapping(int chipIndex)
    {
      _chipIndex = chipIndex;
      // Seeds exactly the twelve addresses of Addressing.RANGE_PARAM_CORE. CreateCoreScript's RAM
      // branch indexes this dictionary by those addresses and would throw KeyNotFoundException for
      // one not added here.
      RAMConfigEntries.Add(2, new MemoryEntry("", 0xFFFF, 0x02, 0xFF, 0xFF));
      RAMConfigEntries.Add(3, new MemoryEntry("", 0xFFFF, 0x03, 0xFF, 0xFF));
      RAMConfigEntries.Add(4, new MemoryEntry("MaxSpeed", 0xFFFF, 0x04, 0xFF, 0xFF));
      RAMConfigEntries.Add(5, new MemoryEntry("", 0xFFFF, 0x05, 0xFF, 0xFF));
      RAMConfigEntries.Add(6, new MemoryEntry("AbiCtrl", 0xFFFF, 0x06, 0xFF, 0xFF));
      RAMConfigEntries.Add(7, new MemoryEntry("Orientation1", 0xFFFF, 0x07, 0xFF, 0xFF));
      RAMConfigEntries.Add(8, new MemoryEntry("Orientation2", 0xFFFF, 0x08, 0xFF, 0xFF));
      RAMConfigEntries.Add(9, new MemoryEntry("", 0xFFFF, 0x09, 0xFF, 0xFF));
      RAMConfigEntries.Add(0x13, new MemoryEntry("", 0xFFFF, 0x13, 0xFF, 0xFF));
      RAMConfigEntries.Add(0x14, new MemoryEntry("Interpolation", 0xFFFF, 0x14, 0xFF, 0xFF));
      RAMConfigEntries.Add(0x11, new MemoryEntry("ABIndexMSB", 0xFFFF, 0x11, 0xFF, 0xFF));
      RAMConfigEntries.Add(0x12, new MemoryEntry("ABIndexLSB", 0xFFFF, 0x12, 0xFF, 0xFF));
    }

    /// <summary>
    /// Creates a deep copy of this memory mapping where all memory entries are copied.
    /// </summary>
    /// <returns></returns>
    public MemoryMapping Copy()
    {
      // The copy gets a fresh, constructor-built RAM entry set and default configurations. Only
      // MemoryEntries is carried over, entry by entry.
      MemoryMapping copy = new MemoryMapping(_chipIndex);
      copy.MemoryEntries = new Dictionary<ushort, MemoryEntry>();
      foreach (MemoryEntry origEntry in MemoryEntries.Values)
      {
        MemoryEntry copyEntry = origEntry.Copy();
        // Entries are re-keyed by each copied entry's OTPAddress, not by the original key. Two
        // entries with the same OTPAddress would make Add throw ArgumentException.
        copy.MemoryEntries.Add(copyEntry.OTPAddress, copyEntry);
      }
      return copy;
    }

    /// <summary>
    /// Returns the complete LUT configuration.
    /// </summary>
    public byte[] GetLUTData()
    {
      List<byte> LutParameter = new List<byte>();
      // The loop is inclusive of OTP_LUT_START + OTP_LUT_LENGTH, covering 0x226 through 0x3A6, so
      // a full map yields 0x181 bytes. Absent addresses are skipped and shorten the list.
      for (ushort address = Addressing.OTP_LUT_START; address <= Addressing.OTP_LUT_START + Addressing.OTP_LUT_LENGTH; address++)
      {
        if (MemoryEntries.ContainsKey(address))
        {
          LutParameter.Add(MemoryEntries[address].Data);
        }
      }
      // The count check turns any gap into an exception instead of returning a shorter array.
      if (LutParameter.Count == Communication.HIDCommunication.ADDR_OTP_LUT_LENGTH + 1)
      {
        return LutParameter.ToArray();
      }
      else
      {
        throw new Exception("LUT not fully defined in memory map.");
      }
    }

    /// <summary>
    /// Returns the decoded 4-bit coil mode for OTP (second-choice bytes) or FIRST_CHOICE. An
    /// unavailable mode is -1, which the byte cast turns into 0xFF. Any other location, including
    /// RAM, throws.
    /// </summary>
    public byte GetEncoderOrientation(ConfigurationLocation loc)
    {
      switch (loc)
      {
        case ConfigurationLocation.OTP:
          return (byte)SecondChoiceCoilMode;
        case ConfigurationLocation.FIRST_CHOICE:
          return (byte)FirstChoiceCoilMode;
        default:
          throw new InvalidConfigurationLocationException("Invalid location for encoder orientation, may only be read from OTP, DEFAULT_OTP");
      }
    }

    #region Configuration Mapping

    /// <summary>
    /// Names starting with OTP_ are addresses in the OTP image and those starting with PARAM_ are
    /// RAM parameter addresses. The RANGE_ arrays are ordered lists that other code pairs by index.
    /// The fields are static and not readonly, so assigning one changes it for every MemoryMapping.
    /// </summary>
    public class Addressing
    {      
      public static ushort OTP_ZONE_2_LOCK = 0x225;
      
      public static ushort OTP_SC_ENABLE_BIT = 0x3a9;
      
      public static ushort PARAM_ORIENTATION_BYTE1 = 0x07;
      
      public static ushort PARAM_ORIENTATION_BYTE2 = 0x08;
     
      public static ushort OTP_FC_ORIENTATION_BYTE1 = 0x20F;
      
      public static ushort OTP_FC_ORIENTATION_BYTE2 = 0x210;
      
      public static ushort OTP_SC_ORIENTATION_BYTE1 = 0x3AD;
      
      public static ushort OTP_SC_ORIENTATION_BYTE2 = 0x3AE;
      
      public static ushort PARAM_MAX_SPEED = 0x04;
      
      public static ushort OTP_SC_MAX_SPEED = 0x3aa;
      
      public static ushort OTP_FC_MAX_SPEED_MSB = 0x20a;
      
      public static ushort OTP_FC_MAX_SPEED_LSB = 0x20b;
      
      public static ushort PARAM_INTERPOLATION = 0x14;
     
      public static ushort OTP_SC_INTERPOLATION = 0x3cf;
      
      public static ushort OTP_FC_INTERPOLATION = 0x217;
      
      public static ushort OTP_SC_VOLTAGE_OPT = 0x3ed;
      
      /// <summary>
      /// Order matters here. Position i receives ShadowData[i] in CreateCoreScript, and the PIC
      /// path reuses the first ten positions as targets for the ten RANGE_OTP_CORE bytes.
      /// </summary>
      public static ushort[] RANGE_PARAM_CORE = { 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x13, 0x14, 0x11, 0x12 };
      
      /// <summary>
      /// These addresses are paired by index with ShadowData[0..9]. Positions 2, 5, 6 and 9 are the
      /// second-choice max speed, the two orientation bytes and interpolation, and position 1 is
      /// the enable-bit byte 0x3A9.
      /// </summary>
      public static ushort[] RANGE_OTP_CORE = { 0x3A8, 0x3A9, 0x3AA, 0x3AB, 0x3AC, 0x3AD, 0x3AE, 0x3AF, 0x3ce, 0x3cf };
      
      public static ushort OTP_LUT_OPTION = 0x3ee;
      
      public static ushort RAM_LUT_START = 0x100;
      
      /// <summary>
      /// The RAM LUT holds 0x100 values at 0x100..0x1FF and is written as 16-bit tuple values, a
      /// different layout from the OTP byte range.
      /// </summary>
      public static ushort RAM_LUT_LENGTH = 0x100;
     
      public static ushort OTP_LUT_START = 0x226;
      
      /// <summary>
      /// The OTP LUT is 0x180 bytes starting at 0x226, i.e. up to 0x3A5 in the exclusive loops of
      /// UpdateLUTConfiguration and CreateLUTScript.
      /// </summary>
      public static ushort OTP_LUT_LENGTH = 0x180;
      
      /// <summary>
      /// The bytes are listed in SN1, SN2, SN3 order, so the six-byte array has SN1 at offsets 0-1,
      /// SN2 at 2-3 and SN3 at 4-5. CreateSNScript uses the same offsets.
      /// </summary>
      public static ushort[] RANGE_OTP_SERIAL_NUMBER = { 0x3DE, 0x3DF, 0x3C7, 0x3C8, 0x3C9, 0x3CA };
      
      public static ushort[] RANGE_OTP_SN1 = { 0x3DE, 0x3DF };
      
      public static ushort[] RANGE_OTP_SN2 = { 0x3C7, 0x3C8 };
      
      public static ushort[] RANGE_OTP_SN3 = { 0x3C9, 0x3CA };
      
      public static ushort[] RANGE_OTP_3V_TAPS = { 0x3E7, 0x3E8, 0x3E9, 0x3EA, 0x3EB, 0x3EC };
      
      public static ushort[] RANGE_OTP_5V_TAPS = { 0x3C1, 0x3C2, 0x3C3, 0x3C4, 0x3C5, 0x3C6 };
    }

    /// <summary>
    /// Returns true if the current setup contains Second Choice bit and if it's enabled.
    /// </summary>
    public bool SecondChoiceEnableBit
    {
      get
      {
        // Bit 7 of 0x3A9 is active-low: 0x7F reads as enabled, while 0xFF or an absent entry reads
        // as disabled. CreateCoreScript's OTP branch clears this bit.
        return MemoryEntries != null && MemoryEntries.ContainsKey(Addressing.OTP_SC_ENABLE_BIT) && ((MemoryEntries[Addressing.OTP_SC_ENABLE_BIT].Data & 0x80) == 0);
      }
    }

    /// <summary>
    /// Returns -1 when either orientation byte is absent, or when the decoded value is 0x0F while
    /// second choice is disabled. Otherwise it returns 0..15.
    /// </summary>
    private int FirstChoiceCoilMode
    {
      get
      {
        if (MemoryEntries != null && MemoryEntries.ContainsKey(Addressing.OTP_FC_ORIENTATION_BYTE2) && MemoryEntries.ContainsKey(Addressing.OTP_FC_ORIENTATION_BYTE1))
        {
          byte retVal = _decodeOrientation(MemoryEntries[Addressing.OTP_FC_ORIENTATION_BYTE1].Data, MemoryEntries[Addressing.OTP_FC_ORIENTATION_BYTE2].Data);
          return (retVal == 0x0F) && (!SecondChoiceEnableBit) ? -1 : retVal;
        }
        return -1;
      }
    }

    /// <summary>
    /// Follows the same rule as FirstChoiceCoilMode, read from the second-choice orientation bytes
    /// at 0x3AD and 0x3AE.
    /// </summary>
    private int SecondChoiceCoilMode
    {
      get
      {
        if (MemoryEntries != null && MemoryEntries.ContainsKey(Addressing.OTP_SC_ORIENTATION_BYTE2) && MemoryEntries.ContainsKey(Addressing.OTP_SC_ORIENTATION_BYTE1))
        {
          byte retVal = _decodeOrientation(MemoryEntries[Addressing.OTP_SC_ORIENTATION_BYTE1].Data, MemoryEntries[Addressing.OTP_SC_ORIENTATION_BYTE2].Data);
          return (retVal == 0x0F) && (!SecondChoiceEnableBit) ? -1 : retVal;
        }
        return -1;
      }
    }

    private byte _decodeOrientation(byte b1, byte b2)
    {
      // Bits 0-1 of b1 become bits 0-1 and bits 0-1 of b2 become bits 2-3. For example, b1 = 0x02
      // and b2 = 0x01 give (0x01 << 2) | 0x02 = 0x06, and two 0xFF bytes give 0x0F.
      return (byte)((((b2 & 0x03) << 0x02) | (b1 & 0x03)) & 0x0F);
    }

    public bool Zone2Lock
    {
      // True when the byte at 0x225 is zero. Throws KeyNotFoundException if that address is
      // absent.
      get { return MemoryEntries[Addressing.OTP_ZONE_2_LOCK].Data == 0; }
    }

    public bool TapsPresent(VoltageOption voltage)
    {
      // With an empty map or a null voltage, taps are reported present without any check.
      // Otherwise a V3V3 code selects the 3V taps and every other code the 5V taps. The result is
      // true if at least one of the six bytes differs from 0xFF.
      if (MemoryEntries.Count > 0 && voltage != null)
      {
        ushort[] addresses;
        if (voltage.Code == (short)VoltageOption.CodeEnum.V3V3)
        {
          addresses = Addressing.RANGE_OTP_3V_TAPS;
        }
        else
        {
          addresses = Addressing.RANGE_OTP_5V_TAPS;
        }
        bool isNotFF = false;
        foreach (ushort address in addresses)
        {
          // The |= keeps the result true once any byte differs from 0xFF. An absent address
          // throws.
          isNotFF |= MemoryEntries[address].Data != 0xFF;
        }
        return isNotFF;
      }
      else
      {
        return true;
      }
    }

    public bool TapsPresent(OrientationOption orientation, VoltageOption voltage = null)
    {
      if (MemoryEntries.Count > 0 && orientation != null)
      {
        int[] tapNr = new int[2];

        // Each orientation pair selects two of the six tap positions. Codes outside the six listed
        // cases leave tapNr as {0, 0}, so tap 0 is checked twice.
        switch (orientation.Code)
        {
          case (short)OrientationOptionEnum.TF2:
          case (short)OrientationOptionEnum.TF8:
            tapNr[0] = 0;
            tapNr[1] = 1;
            break;
          case (short)OrientationOptionEnum.TF4:
          case (short)OrientationOptionEnum.TF6:
            tapNr[0] = 2;
            tapNr[1] = 3;
            break;
          case (short)OrientationOptionEnum.TF3:
          case (short)OrientationOptionEnum.TF9:
            tapNr[0] = 4;
            tapNr[1] = 5;
            break;
        }

        List<ushort> taps = new List<ushort>();

        // A null voltage checks both supply ranges, four addresses in all. A voltage that is
        // neither V3V3 nor V5 adds no address, and the method then returns false. For example, TF4
        // with V5 checks 0x3C3 and 0x3C4.
        if (voltage == null || voltage.Code == (short)VoltageOption.CodeEnum.V3V3)
          for (int i = 0; i < 2; i++)
          {
            taps.Add(Addressing.RANGE_OTP_3V_TAPS[tapNr[i]]);
          }

        if (voltage == null || voltage.Code == (short)VoltageOption.CodeEnum.V5)
          for (int i = 0; i < 2; i++)
          {
            taps.Add(Addressing.RANGE_OTP_5V_TAPS[tapNr[i]]);
          }

        bool isNotFF = false;
        foreach (ushort address in taps)
        {
          isNotFF |= MemoryEntries[address].Data != 0xFF;
        }
        return isNotFF;
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// Decodes the tap array, positions, coil data into a byte array that represent's the IC's configuration shadow registers.
    /// </summary>
    /// <returns></returns>
    public byte[] DecodeConfigurationShadowData()
    {
      // The twelve bytes are indexed like RANGE_PARAM_CORE. Positions 2, 5 and 6 stay zero here;
      // CreateCoreScript overwrites them with the max speed and orientation bytes built from the
      // option objects.
      byte[] data = new byte[0x0C];
      byte b = 0x00;
      // The low nibble of 0x21A goes to bits 3-6 and the low 3 bits of 0x219 go to bits 0-2. For
      // example, 0x05 and 0x03 give 0x28 | 0x03 = 0x2B.
      b |= (byte)((MemoryEntries[0x21A].Data & 0x0F) << 3); //LUT Start position
      b |= (byte)(MemoryEntries[0x219].Data & 0x07); //LUT Start position
      data[0x00] = b;
      b = 0x00;
      // Bits 0-2 of 0x20E move to bits 4-6, and the low nibble of 0x20C fills bits 0-3.
      b |= (byte)((MemoryEntries[0x20E].Data & 0x07) << 4); //LUT Length
      b |= (byte)(MemoryEntries[0x20C].Data & 0x0F); //LUT Length
      data[0x01] = b;
      b = 0x00;
      b |= (byte)((MemoryEntries[0x218].Data & 0x0F) << 4); //Hysteresis
      // Mask 0x1E keeps bits 1-4 and the shift moves them down to bits 0-3. For example, 0x212 =
      // 0x16 gives 0x0B.
      b |= (byte)((MemoryEntries[0x212].Data & 0x1E) >> 1); //LDQ Position
      data[0x03] = b;
      data[0x04] = MemoryEntries[0x216].Data; //Sinus Gain
      b = 0x00;
      // The upper nibble of 0x209 stays in place, and bits 1-4 of 0x21B fill the low nibble.
      b |= (byte)(MemoryEntries[0x209].Data & 0xF0); //Sinus Offset
      b |= (byte)((MemoryEntries[0x21B].Data & 0x1E) >> 1); //Coil Type
      data[0x07] = b;
      data[0x08] = MemoryEntries[0x21E].Data; //ABI Position
      b = 0x00;
      // 0x217 is OTP_FC_INTERPOLATION, and only its low nibble is kept.
      b |= (byte)(MemoryEntries[0x217].Data & 0x0F); //Interpolationover/under sampling
      data[0x09] = b;
      b = 0x00;
      b |= MemoryEntries[0x3CC].Data; //Sine/Cos Diff
      data[0x0A] = b;
      b = 0x00;
      b |= MemoryEntries[0x3CD].Data; //Zero position
      data[0x0B] = b;

      return data;
    }

    #endregion

    #region Script Creation

    /// <summary>
    /// Runs the three decoders in turn. An exception in one, such as a LUT that is not fully
    /// present, stops the later ones.
    /// </summary>
    public void UpdateConfigurations()
    {
      UpdateCoreConfigurations();
      UpdateLUTConfiguration();
      UpdateSNConfiguration();
    }

    public void UpdateCoreConfigurations()
    {
      // The coil mode is cast to byte, so an unavailable mode (-1) is looked up as 0xFF.
      ConfigurationFirstChoice.Core.Orientation = EncoderManager.Instance.GetOrientationOption((byte)FirstChoiceCoilMode, _chipIndex);

      // Bits 0-5 of 0x20A are shifted up two, and the low two bits are forced to 1. For example,
      // 0x12 gives 0x48 | 0x03 = 0x4B.
      byte maxSpeedByte = (byte)((MemoryEntries[Addressing.OTP_FC_MAX_SPEED_MSB].Data & 0x3f) << 2 | 0x03);
      ConfigurationFirstChoice.Core.MaxSpeed = EncoderManager.Instance.GetMaxSpeedOption(maxSpeedByte, _chipIndex);

      byte interpolationByte = MemoryEntries[Addressing.OTP_FC_INTERPOLATION].Data;
      ConfigurationFirstChoice.Core.Resolution = EncoderManager.Instance.GetResolutionOption(interpolationByte, _chipIndex);

      // Each DecodeConfigurationShadowData call returns a new array, so the first-choice, OTP and
      // RAM configurations each hold their own array of the same decoded bytes.
      ConfigurationFirstChoice.Core.ShadowData = DecodeConfigurationShadowData();

      // Second-choice options are decoded only when the enable bit is set; otherwise they are set
      // to null. CreateCoreScript for OTP needs them non-null, because it reads their Code values
      // directly.
      if (SecondChoiceEnableBit)
      {
        ConfigurationOTP.Core.Orientation = EncoderManager.Instance.GetOrientationOption((byte)SecondChoiceCoilMode, _chipIndex);

        byte scMaxSpeedByte = MemoryEntries[Addressing.OTP_SC_MAX_SPEED].Data;
        ConfigurationOTP.Core.MaxSpeed = EncoderManager.Instance.GetMaxSpeedOption(scMaxSpeedByte, _chipIndex);

        byte scInterpolationByte = MemoryEntries[Addressing.OTP_SC_INTERPOLATION].Data;
        ConfigurationOTP.Core.Resolution = EncoderManager.Instance.GetResolutionOption(scInterpolationByte, _chipIndex);

        byte scVoltageOption = MemoryEntries[Addressing.OTP_SC_VOLTAGE_OPT].Data;
        ConfigurationOTP.Core.Voltage = EncoderManager.Instance.GetVoltageOption(scVoltageOption, _chipIndex);
      }
      else
      {
        ConfigurationOTP.Core.Orientation = null;
        ConfigurationOTP.Core.MaxSpeed = null;
        ConfigurationOTP.Core.Resolution = null;
        ConfigurationOTP.Core.Voltage = null;
      }

      ConfigurationOTP.Core.ShadowData = DecodeConfigurationShadowData();
      // The OTP core is writable only if all ten RANGE_OTP_CORE bytes are still 0xFF, or when a
      // PIC product is active.
      ConfigurationOTP.Core.CanWrite = checkOTPRangeUnwritten(Addressing.RANGE_OTP_CORE);

      ConfigurationRAM.Core.ShadowData = DecodeConfigurationShadowData();
    }

    public void UpdateLUTConfiguration()
    {
      // GetLUTData throws unless the LUT range is fully present in the map.
      ConfigurationOTP.LUT.FromOTPDataArray(GetLUTData());
      ConfigurationOTP.LUT.LUTOption = EncoderManager.Instance.GetLUTOption(MemoryEntries[Addressing.OTP_LUT_OPTION].Data, _chipIndex);
      // Builds the 0x180 addresses 0x226..0x3A5, so CanWrite is true only while that whole range
      // is still 0xFF.
      ushort[] LUT_OTP_RANGE = new ushort[Addressing.OTP_LUT_LENGTH];
      for (int i = 0; i < Addressing.OTP_LUT_LENGTH; i++)
      {
        LUT_OTP_RANGE[i] = (ushort)(Addressing.OTP_LUT_START + i);
      }
      ConfigurationOTP.LUT.CanWrite = checkOTPRangeUnwritten(LUT_OTP_RANGE);
      if (!ConfigurationOTP.LUT.CanWrite)
      {
        // For an already-written LUT, an option whose code is NOT_DEFINED is replaced by
        // LUTOption.Undefined. The null-conditional chain lets a null option pass unchanged.
        if (ConfigurationOTP?.LUT?.LUTOption?.Code == (short)LUTOptionCodeEnum.NOT_DEFINED)
        {
          ConfigurationOTP.LUT.LUTOption = LUTOption.Undefined;
        }
      }
    }

    public void UpdateSNConfiguration()
    {
      // Reads the six bytes in RANGE_OTP_SERIAL_NUMBER order, not in address order.
      byte[] sn = new byte[Addressing.RANGE_OTP_SERIAL_NUMBER.Length];
      for (int i = 0; i < Addressing.RANGE_OTP_SERIAL_NUMBER.Length; i++)
      {
        sn[i] = MemoryEntries[Addressing.RANGE_OTP_SERIAL_NUMBER[i]].Data;
      }
      SerialNumber snOtp = new SerialNumber(ConfigurationLocation.OTP, sn);
      ConfigurationOTP.SN.CopyFrom(snOtp);
      // Besides the whole-range flag, each two-byte part gets its own flag, so CreateSNScript can
      // write blank parts and verify parts already written.
      ConfigurationOTP.SN.CanWrite = checkOTPRangeUnwritten(Addressing.RANGE_OTP_SERIAL_NUMBER);
      ConfigurationOTP.SN.CanWriteSN1 = checkOTPRangeUnwritten(Addressing.RANGE_OTP_SN1);
      ConfigurationOTP.SN.CanWriteSN2 = checkOTPRangeUnwritten(Addressing.RANGE_OTP_SN2);
      ConfigurationOTP.SN.CanWriteSN3 = checkOTPRangeUnwritten(Addressing.RANGE_OTP_SN3);
    }

    /// <summary>
    /// Creates a list of address & data tuples for RAM or OTP write operation.
    /// </summary>
    /// <returns></returns>
    public Tuple<ushort, byte>[] CreateCoreScript(ConfigurationLocation loc, bool isPicModule = false)
    {
      ushort[] addresses = null;
      var memDic = new Dictionary<ushort, MemoryEntry>();

      List<Tuple<ushort, byte>> retVal = new List<Tuple<ushort, byte>>();

      // Locations other than RAM and OTP, such as FIRST_CHOICE, match no case and give an empty
      // array.
      switch (loc)
      {
        case ConfigurationLocation.RAM:
          addresses = Addressing.RANGE_PARAM_CORE;
          // This branch changes RAMData in RAMConfigEntries in place, so the dictionary keeps the
          // written values after the call.
          memDic = RAMConfigEntries;

          // Values that must survive the shadow copy are captured first: bit 7 of 0x02, the whole
          // of 0x06, and both ABI index bytes 0x11 and 0x12.
          byte bytePreserve = (byte)(memDic[addresses[0]].RAMData & 0x80);
          byte bytePreserveOff4 = memDic[addresses[4]].RAMData;
          byte bytePreserveOff10 = memDic[addresses[10]].RAMData;
          byte bytePreserveOff11 = memDic[addresses[11]].RAMData;

          for (int i = 0; i < addresses.Length; i++)
          {
            // ShadowData must hold at least twelve bytes, as DecodeConfigurationShadowData
            // returns.
            memDic[addresses[i]].RAMData = ConfigurationRAM.Core.ShadowData[i];
          }

          //uint indexing (bit 7 not writable/not modified) shall be preserverd in write operartions
          memDic[addresses[0]].RAMData = (byte)((bytePreserve) | memDic[addresses[0]].RAMData);

          //ABIZ function must be deactivated no matter what
          memDic[addresses[1]].RAMData = (byte)(memDic[addresses[1]].RAMData & 0x7F);
          memDic[addresses[2]].RAMData = (byte)ConfigurationRAM.Core.MaxSpeed.Code;
          // ANDing keeps only the bits set in both the old and the new value. For example, old
          // 0x5C and new 0xF0 give 0x50.
          memDic[addresses[4]].RAMData = (byte)((bytePreserveOff4) & RAMConfigEntries[addresses[4]].RAMData);//Writeable bits in address 4 are 2,3,4,6
          // The orientation helper's second byte goes to 0x07 and its first byte to 0x08.
          byte[] orientations = ConfigurationRAM.Core.GetOrientationData(this, (byte)ConfigurationRAM.Core.Orientation.Code);
          memDic[addresses[5]].RAMData = orientations[1];
          memDic[addresses[6]].RAMData = orientations[0];
          memDic[addresses[9]].RAMData = (byte)ConfigurationRAM.Core.Resolution.Code;
          //Don't write the ABI Index if it would break the ABIZ, i.e. if both are 0xFF
          if ((bytePreserveOff10 != 0xFF) || (bytePreserveOff11 != 0xFF))
          {
            memDic[addresses[10]].RAMData = bytePreserveOff10;
            memDic[addresses[11]].RAMData = bytePreserveOff11;
          }
          foreach (ushort add in addresses)
          {
            // Pairs are emitted in RANGE_PARAM_CORE order, each with its entry's RAMAddress.
            retVal.Add(new Tuple<ushort, byte>(memDic[add].RAMAddress, memDic[add].RAMData));
          }

          break;
        case ConfigurationLocation.OTP:
          addresses = Addressing.RANGE_OTP_CORE;
          memDic = MemoryEntries;

          // Only bit 7 of 0x3A8 is carried over the shadow copy.
          byte usrRangeBits = (byte)(memDic[addresses[0]].Data & 0x80);

          for (int i = 0; i < addresses.Length; i++)
          {
            // OTP uses ShadowData[0..9]; the last two shadow bytes are not written in this branch.
            memDic[addresses[i]].Data = ConfigurationOTP.Core.ShadowData[i];
          }
          //Preserve bit, but on an OTP write there would be no different anyways.
          memDic[addresses[0]].Data = (byte)((usrRangeBits) | memDic[addresses[0]].Data);
          //ABIZ must be switched off anyways
          memDic[addresses[1]].Data = (byte)(memDic[addresses[1]].Data & 0x7F);
          // Clearing bit 7 of 0x3A9 just above also makes SecondChoiceEnableBit true for this map.
          // Max speed is stored as the option code itself, unlike the first-choice byte decoded in
          // UpdateCoreConfigurations.
          memDic[addresses[2]].Data = (byte)ConfigurationOTP.Core.MaxSpeed.Code;
          byte[] orientation = ConfigurationOTP.Core.GetOrientationData(this, (byte)ConfigurationOTP.Core.Orientation.Code);
          memDic[addresses[5]].Data = orientation[1];
          memDic[addresses[6]].Data = orientation[0];
          memDic[addresses[9]].Data = (byte)ConfigurationOTP.Core.Resolution.Code;
          // Non-PIC targets get OTP addresses plus the voltage byte. PIC targets get the first ten
          // RAM parameter addresses with the OTP-layout data, and no voltage check.
          if (!isPicModule)
          {
            foreach (ushort add in addresses)
            {
              retVal.Add(new Tuple<ushort, byte>(memDic[add].OTPAddress, memDic[add].Data));
            }

            // The voltage at 0x3ED is written only while it is still 0xFF. An equal value adds
            // nothing, and a different one throws after the core entries above have already been
            // changed in MemoryEntries.
            if (MemoryEntries[Addressing.OTP_SC_VOLTAGE_OPT].Data == 0xFF)
            {
              MemoryEntries[Addressing.OTP_SC_VOLTAGE_OPT].Data = (byte)ConfigurationOTP.Core.Voltage.Code;
              retVal.Add(new Tuple<ushort, byte>(Addressing.OTP_SC_VOLTAGE_OPT, MemoryEntries[Addressing.OTP_SC_VOLTAGE_OPT].Data));
            }
            else if (MemoryEntries[Addressing.OTP_SC_VOLTAGE_OPT].Data != (byte)ConfigurationOTP.Core.Voltage.Code)
            {
              throw new OTPMemoryHasAlreadyBeenWrittenException(string.Format("Can not program the Voltage {0} in the OTP since it already contains a different value. OTP programming canceled.", ConfigurationOTP.Core.Voltage.Option));
            }
          }
          else
          {
            ushort[] param_addresses = Addressing.RANGE_PARAM_CORE;
            for (int i = 0; i < addresses.Length; i++)
            {
              // RANGE_PARAM_CORE has twelve addresses, but only the first ten are used, so 0x11
              // and 0x12 are left out.
              retVal.Add(new Tuple<ushort, byte>(param_addresses[i], memDic[addresses[i]].Data));
            }
          }
          break;
      }

      return retVal.ToArray();
    }

    /// <summary>
    /// Creates a list of address & data tuples for RAM or OTP LUT write operation.
    /// </summary>
    /// <returns></returns>
    public Tuple<ushort, ushort>[] CreateLUTScript(ConfigurationLocation loc, bool isPicModule = false)
    {
      // Values are ushort so the RAM layout can carry 16-bit LUT entries; OTP bytes are widened to
      // fit.
      List<Tuple<ushort, ushort>> retVal = new List<Tuple<ushort, ushort>>();

      switch (loc)
      {
        case ConfigurationLocation.RAM:
          // ConfigurationRAM.LUT.Entries must have at least 0x100 items.
          for (int i = 0; i < Addressing.RAM_LUT_LENGTH; i++)
          {
            retVal.Add(new Tuple<ushort, ushort>((ushort)(Addressing.RAM_LUT_START + i), ConfigurationRAM.LUT.Entries[i].HexValue));
          }
          break;
        case ConfigurationLocation.OTP:
          // The serialized LUT must have at least 0x180 bytes. They are stored into MemoryEntries
          // before any pairs are built, for PIC targets too.
          byte[] data = ConfigurationOTP.LUT.ToOTPDataArray();
          for (int i = 0; i < Addressing.OTP_LUT_LENGTH; i++)
          {
            MemoryEntries[(ushort)(Addressing.OTP_LUT_START + i)].Data = data[i];
          }
          if (ConfigurationOTP.LUT.LUTOption != null)
          {
            MemoryEntries[Addressing.OTP_LUT_OPTION].Data = (byte)ConfigurationOTP.LUT.LUTOption.Code;
          }
          // Non-PIC targets get 0x180 OTP byte writes plus the option byte if one is set. PIC
          // targets get 0x100 RAM-address writes of the OTP configuration's 16-bit entries,
          // without the option.
          if (!isPicModule)
          {
            for (int i = 0; i < Addressing.OTP_LUT_LENGTH; i++)
            {
              retVal.Add(new Tuple<ushort, ushort>((ushort)(Addressing.OTP_LUT_START + i), (ushort)MemoryEntries[(ushort)(Addressing.OTP_LUT_START + i)].Data));
            }
            if (ConfigurationOTP.LUT.LUTOption != null)
            {
              retVal.Add(new Tuple<ushort, ushort>(Addressing.OTP_LUT_OPTION, (ushort)MemoryEntries[Addressing.OTP_LUT_OPTION].Data));
            }
          }
          else
          {
            for (int i = 0; i < Addressing.RAM_LUT_LENGTH; i++)
            {
              retVal.Add(new Tuple<ushort, ushort>((ushort)(Addressing.RAM_LUT_START + i), ConfigurationOTP.LUT.Entries[i].HexValue));
            }
          }
          break;
      }

      return retVal.ToArray();
    }

    /// <summary>
    /// Creates a list of address & data tuples for SN write operation.
    /// </summary>
    /// <returns></returns>
    public Tuple<ushort, byte>[] CreateSNScript(bool isPicModule = false)
    {
      List<Tuple<ushort, byte>> retVal = new List<Tuple<ushort, byte>>();

      byte[] data = ConfigurationOTP.SN.ToArray();

      // verify stays true only if every part that is not written already holds the requested
      // bytes.
      bool verify = true;

      // A PIC module writes all three parts regardless of the CanWrite flags. For example, with
      // SN1 already equal and SN2 and SN3 blank, four pairs result, for SN2 and SN3.
      if (ConfigurationOTP.SN.CanWriteSN1 | isPicModule)
      {
        for (int i = 0; i < Addressing.RANGE_OTP_SN1.Length; i++)
        {
          MemoryEntries[Addressing.RANGE_OTP_SN1[i]].Data = data[i];
          retVal.Add(new Tuple<ushort, byte>(Addressing.RANGE_OTP_SN1[i], MemoryEntries[Addressing.RANGE_OTP_SN1[i]].Data));
        }
      }
      else
      {
        for (int i = 0; i < Addressing.RANGE_OTP_SN1.Length; i++)
        {
          verify &= MemoryEntries[Addressing.RANGE_OTP_SN1[i]].Data == data[i];
        }
      }
      if (ConfigurationOTP.SN.CanWriteSN2 | isPicModule)
      {
        for (int i = 0; i < Addressing.RANGE_OTP_SN2.Length; i++)
        {
          // The data offset is 2 for SN2 and 4 for SN3, following the SN1, SN2, SN3 order of the
          // serial array.
          MemoryEntries[Addressing.RANGE_OTP_SN2[i]].Data = data[i + Addressing.RANGE_OTP_SN1.Length];
          retVal.Add(new Tuple<ushort, byte>(Addressing.RANGE_OTP_SN2[i], MemoryEntries[Addressing.RANGE_OTP_SN2[i]].Data));
        }
      }
      else
      {
        for (int i = 0; i < Addressing.RANGE_OTP_SN2.Length; i++)
        {
          verify &= MemoryEntries[Addressing.RANGE_OTP_SN2[i]].Data == data[i + Addressing.RANGE_OTP_SN1.Length];
        }
      }
      if (ConfigurationOTP.SN.CanWriteSN3 | isPicModule)
      {
        for (int i = 0; i < Addressing.RANGE_OTP_SN3.Length; i++)
        {
          MemoryEntries[Addressing.RANGE_OTP_SN3[i]].Data = data[i + Addressing.RANGE_OTP_SN1.Length + Addressing.RANGE_OTP_SN2.Length];
          retVal.Add(new Tuple<ushort, byte>(Addressing.RANGE_OTP_SN3[i], MemoryEntries[Addressing.RANGE_OTP_SN3[i]].Data));
        }
      }
      else
      {
        for (int i = 0; i < Addressing.RANGE_OTP_SN3.Length; i++)
        {
          verify &= MemoryEntries[Addressing.RANGE_OTP_SN3[i]].Data == data[i + Addressing.RANGE_OTP_SN1.Length + Addressing.RANGE_OTP_SN2.Length];
        }
      }

      // The check runs only after all three parts, so MemoryEntries already holds the new bytes of
      // the writable parts when this throws.
      if (!verify)
      {
        throw new OTPMemoryHasAlreadyBeenWrittenException("The serial number was already partially written in the OTP with a different content. OTP programming of the serial number canceled.");
      }

      return retVal.ToArray();
    }

    private bool checkOTPRangeUnwritten(ushort[] addresses)
    {
      // With no active PIC product, the range counts as unwritten only if each byte is 0xFF: ~0xFF
      // is 0x00, while ~0xFE is 0x01 and makes the OR non-zero. An empty address list returns
      // true.
      if (EncoderManager.Instance.ActivePicProduct == null)
      {
        byte retVal = 0x00;
        for (int i = 0; i < addresses.Length; i++)
          retVal |= (byte)~(MemoryEntries[addresses[i]].Data);

        return retVal == 0x00;
      }
      else
      {
        return true;
      }
    }
    #endregion


    /// <summary>
    /// The string is a complete listing of the memory entries, one per line. Each entry is hex formatted.
    /// </summary>
    /// <returns></returns>
    public string CreateDumpString()
    {
      string content = string.Empty;
      // Produces one line per entry in the dictionary's enumeration order. For example, address
      // 0x225 with data 0x00 gives 0x0225, a tab, 0x00 and a newline.
      foreach (MemoryEntry entry in MemoryEntries.Values)
      {
        content += "0x" + entry.OTPAddress.ToString("X4") + "\t0x" + entry.Data.ToString("X2") + "\n";
      }
      return content;
    }

  }
}
