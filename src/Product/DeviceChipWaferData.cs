using System;
using System.ComponentModel;

namespace Quanorix.API.Product
{
	public class DeviceChipWaferData
	{
		[Browsable(false)]
		public int ChipID { get; set; }


		/// <summary>
		/// Number of the chip in the device.
		/// </summary>
		[Description("Number of the chip in the product")]
		public int ChipNbrInDevice { get; set; }

		/// <summary>
		/// Lot number of the device.
		/// </summary>
		[Description("Lot number of the device.")]
		public string TSMC { get; private set; } = "N/A";

		/// <summary>
		/// Wafer number in the lot the device was produced on.
		/// </summary>
		[Description("Wafer number in the lot the device was produced on.")]
		public UInt16 WaferNo { get; private set; }

		/// <summary>
		/// Device position X on wafer during production.
		/// </summary>
		[Description("Device position X on wafer during production.")]
		public byte WaferX { get; private set; }
		/// <summary>
		/// Device position Y on wafer during production.
		/// </summary>
		[Description("Device position Y on wafer during production.")]
		public byte WaferY { get; private set; }

		public DeviceChipWaferData() { }
		public DeviceChipWaferData(int chipNbrInDevice)
		{
			this.ChipNbrInDevice = chipNbrInDevice;
		}

		public DeviceChipWaferData(int chipID,
			int chipNbrInDevice,
			string tsmc, UInt16 waferno, byte waferx, byte wafery)
		{
			this.ChipID = chipID;
			this.ChipNbrInDevice = chipNbrInDevice;
			this.TSMC = tsmc;
			this.WaferNo = waferno;
			this.WaferX = waferx;
			this.WaferY = wafery;
		}

		public override int GetHashCode()
		{
			// Built from the same four fields Equals compares; ChipID and ChipNbrInDevice are
			// ignored in both.
			return WaferNo.GetHashCode() + WaferX.GetHashCode() + WaferY.GetHashCode() + TSMC.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// If parameter is null return false.
			if (obj is DeviceChipWaferData other)
			{
				return (other.WaferNo == this.WaferNo)
					&& (other.WaferX == this.WaferX)
					&& (other.WaferY == this.WaferY)
					&& (other.TSMC == this.TSMC);
			}
			else
			{
				return false;
			}
		}
		public override string ToString()
		{
			return string.Format("{0}:{1}_X{2}Y{3}", TSMC, WaferNo, WaferX, WaferY);
		}

		/// <summary>
		/// Incomplete while the lot string is empty or any wafer number or coordinate is still 0.
		/// </summary>
		public bool IsComplete { get => !TSMC.Equals(string.Empty) && WaferNo > 0 && WaferX > 0 && WaferY > 0; }
	}
}
