/*
 * Holds a serial number as three 16-bit words, built from a six-byte OTPdata array, from a
 * flashData word array or by copying, and turned back into six bytes by ToArray.
 */
using csem.Serialization.ParameterNodes;
using Quanorix.API.Definitions;
using System;

namespace Quanorix.API.Hardware
{
	[ParameterNode()]
	public class SerialNumber : EncoderConfigurationBase
	{
		ushort _sn1;
		ushort _sn2;
		ushort _sn3;

		private SerialNumber()
		{

		}

		public SerialNumber(ConfigurationLocation loc) : base(loc)
		{

		}

		[ParameterNodeProperty]
		public ushort SN1
		{
			get
			{
				return _sn1;
			}
			set
			{
				ChangeProperty(ref _sn1, value);
			}
		}

		[ParameterNodeProperty]
		public ushort SN2
		{
			get
			{
				return _sn2;
			}
			set
			{
				ChangeProperty(ref _sn2, value);
			}
		}

		[ParameterNodeProperty]
		public ushort SN3
		{
			get
			{
				return _sn3;
			}
			set
			{
				ChangeProperty(ref _sn3, value);
			}
		}

        /// <summary>
        /// Per-word write flags; only the flashData constructor sets them, and CopyFrom leaves them
        /// alone.
        /// </summary>
        public bool CanWriteSN1 { get; set; } = false;
        public bool CanWriteSN2 { get; set; } = false;
        public bool CanWriteSN3 { get; set; } = false;

        public SerialNumber(ConfigurationLocation loc, byte[] OTPdata) : base(loc)
		{
			// Bytes pair big-endian, so 0x12, 0x34 gives SN1 = 0x1234; any length other than six
			// throws, and the write flags stay false.
			if(OTPdata.Length == 6)
			{
				SN1 = (ushort)((OTPdata[0] << 8) + OTPdata[1]);
				SN2 = (ushort)((OTPdata[2] << 8) + OTPdata[3]);
				SN3 = (ushort)((OTPdata[4] << 8) + OTPdata[5]);
			}
			else
			{
				throw new Exception("Invalid data length. Cannot parse serial number from data.");
			}
		}

		public SerialNumber(ConfigurationLocation loc, ushort[] flashData) : base(loc)
		{
			// Reads the first three words, so a shorter array throws IndexOutOfRangeException, and
			// marks the whole number and each word writable.
			SN1 = flashData[0];
			SN2 = flashData[1];
			SN3 = flashData[2];
            CanWrite = true;
            CanWriteSN1 = true;
            CanWriteSN2 = true;
            CanWriteSN3 = true;
		}

		public override void CopyFrom(EncoderConfigurationBase src)
		{
			if (src is SerialNumber sn)
			{
				SN1 = sn.SN1;
				SN2 = sn.SN2;
				SN3 = sn.SN3;
			}
		}

		public byte[] ToArray()
		{
			// Inverse of the byte constructor, high byte first for each word.
			return new byte[]
			{
				(byte)(SN1 >> 8),
				(byte)(SN1 & 0x00FF),
				(byte)(SN2 >> 8),
				(byte)(SN2 & 0x00FF),
				(byte)(SN3 >> 8),
				(byte)(SN3 & 0x00FF)
			};
		}

		public override bool Equals(object obj)
		{
			if(obj is SerialNumber sn)
			{
				return sn.SN1 == SN1 && sn.SN2 == SN2 && sn.SN3 == SN3;
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			// Sums the three words, so numbers that are equal by Equals hash alike.
			return 0
				+ SN1.GetHashCode()
				+ SN2.GetHashCode()
				+ SN3.GetHashCode();
		}

		public override void SetConfig(ParameterNode node)
		{

		}

		public override ParameterNode GetConfig()
		{
			return null;
		}
	}
}
