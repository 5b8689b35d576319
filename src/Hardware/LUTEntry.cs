/*
 * Holds one table entry, an address and a raw 12-bit word, and reads that word back as a signed
 * count and as an angle.
 */
using csem.Serialization.ParameterNodes;
using System;

namespace Quanorix.API.Hardware
{
	[ParameterNode()]
	public class LUTEntry : IParameterNodeSerializable
	{
		const float DECIMAL_TO_ANGLE_CONVERSION_FACTOR = 360.0f / 16384.0f;
		
		[ParameterNodeProperty]
		public ushort Address
		{
			get;
            private set;
		}

		[ParameterNodeProperty]
		public ushort HexValue
		{
			get;
			set;
		}

		public short DecValue
		{
			// Sign-extends bit 11 into the upper nibble, so 0x0FFF reads as -1 and 0x0800 as
			// -2048.
			get
			{
				short val = (short)HexValue;
				if((HexValue & 0x0800) != 0)
				{
					val |= unchecked((short)0xF000);
				}
				return val;
			}
			set
			{
				// Clamps to the 12-bit range -2048..2047 and keeps only the low 12 bits, so -1 is
				// stored as 0x0FFF.
				if(value > 0x07FF)
				{
					HexValue = 0x07FF;
				}
				else if(value < -(0x0800))
				{
					HexValue = 0x0800;
				}
				else
				{
					HexValue = (ushort)(value & 0x0FFF);
				}
			}
		}

		public float Angle
		{
			get
			{
				return DECIMAL_TO_ANGLE_CONVERSION_FACTOR * DecValue;
			}
			set
			{
				// Rounds to the nearest count, so 10.0 degrees gives 455.11 and is stored as 455.
				DecValue = (short)Math.Round(value / DECIMAL_TO_ANGLE_CONVERSION_FACTOR);
			}
		}

		public LUTEntry(ushort address, ushort hexval)
		{
			Address = address;
			HexValue = hexval;
		}

		private LUTEntry()
		{

		}

        public void SetConfig(ParameterNode node)
        {

        }

        public ParameterNode GetConfig()
        {
            return null;
        }
    }
}
