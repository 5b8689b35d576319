using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using Quanorix.API.Product;
using Quanorix.API.Results;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Quanorix.API.Test
{
	/// <summary>
	/// The communication test verifies the correct communication lines between TC and physical product chip. Version, chip position and wafer ID queries are executed.
	/// </summary>
	public class CommunicationTest : Test
	{
		/// <summary>
		/// The Dynamic Circuit (CINDY) version information address.
		/// </summary>
		protected const ushort ADDR_CINDY_REVISION = 122;

		/// <summary>
		/// Standard memory address for chip position value in an encoder when used in assemblies.
		/// </summary>
		protected const ushort ADDR_CHIPX = 1022;

		/// <summary>
		/// Standard memory address for chip position value in an encoder when used in assemblies.
		/// </summary>
		protected const ushort ADDR_CHIPY = 1023;

		/// <summary>
		/// Standard memory address for wafer ID value in an encoder.
		/// </summary>
		protected const ushort ADDR_WAFER_ID = 546;

		/// <summary>
		/// Standard memory address (multiple values) for TSMC lot ID information.
		/// </summary>
		protected static readonly ushort[] ADDR_TSMC_LOT_ID = new ushort[] { 993, 994, 995, 996, 997, 998 };

		/// <summary>
		/// Test name constant that addressed the device's version information.
		/// </summary>
		protected const string TEST_NAME_VERSION = "COM_Version";
		/// <summary>
		/// Test name constant that addressed the CHIPX information.
		/// </summary>
		protected const string TEST_NAME_CHIPX = "COM_ChipX";
		/// <summary>
		/// Test name constant that addressed the CHIPY information.
		/// </summary>
		protected const string TEST_NAME_CHIPY = "COM_ChipY";
		/// <summary>
		/// Test name constant that addressed the wafer ID information.
		/// </summary>
		protected const string TEST_NAME_WAFERID = "COM_WaferID";
		/// <summary>
		/// Test name constant that addressed the written TSMC lot ID information.
		/// </summary>
		protected const string TEST_NAME_TSMC = "COM_TSMC";

		/// <summary>
		/// The test result containing all chip-specific information written to a product chip during production or programming.
		/// </summary>
		public DeviceChipWaferData DIDataResult
		{
			get;
			protected set;
		}

		/// <summary>
		/// Constructor for the communicaton test.
		/// </summary>
		public CommunicationTest() : base("Communication")
		{
			this.AvailableTestResultNames = new string[] { TEST_NAME_VERSION, TEST_NAME_CHIPX, TEST_NAME_CHIPY, TEST_NAME_WAFERID, TEST_NAME_TSMC };
		}

		protected override void execSpezialized(TestProtocol protocol)
		{
			// A device that already failed an earlier enabled limit is not queried; the abort
			// reason lets Execute skip flagging it as an exception.
			if (protocol == null || protocol.AllInLimits)
			{
				this.DIDataResult = new DeviceChipWaferData();

				byte chipx = 0;
				byte chipy = 0;
				ushort waferid = 0;
				string tsmcid = string.Empty;

				foreach (string res in this.AvailableTestResultNames)
				{
					TestResult tr = null;
					// Results are only created with a protocol; the same reads still run without
					// one so DIDataResult is filled.
					if (protocol != null)
						tr = new TestResult(res, protocol.ID, this.Limits.ContainsKey(res) ? this.Limits[res] : null, this.ChipCondition);

					switch (res)
					{
						case TEST_NAME_VERSION:
							ReadParameterResult rpr = InterfaceBoard.Instance.GetVersion();
							if (tr != null)
								tr.Value = rpr.Value;
							ReadParameterResult revision = InterfaceBoard.Instance.Read(ADDR_CINDY_REVISION);
							// The board version is the default value; it is replaced by the
							// revision register only when that register differs from the active
							// product's expected code, so a wrong chip shows up as a value out of
							// limits.
							if (tr != null && (byte)revision.Value != GlobalDefinitions.ChipVersionCode(EncoderManager.Instance.ActiveProduct.ChipVersion))
								tr.Value = revision.Value;
							break;
						case TEST_NAME_CHIPX:
							ReadParameterResult chipxrpr = InterfaceBoard.Instance.Read(ADDR_CHIPX);
							// MemoryData keeps the raw register bytes per address alongside the
							// numeric result.
							if (tr != null)
								tr.MemoryData.Add(ADDR_CHIPX, (byte)chipxrpr.Value);
							chipx = (byte)chipxrpr.Value;
							if (tr != null)
								tr.Value = chipxrpr.Value;
							break;
						case TEST_NAME_CHIPY:
							ReadParameterResult chipyrpr = InterfaceBoard.Instance.Read(ADDR_CHIPY);
							if (tr != null)
							{
								tr.MemoryData.Add(ADDR_CHIPY, (byte)chipyrpr.Value);
								tr.Value = chipyrpr.Value;
							}
							chipy = (byte)chipyrpr.Value;
							break;
						case TEST_NAME_WAFERID:
							ReadParameterResult wrpr = InterfaceBoard.Instance.Read(ADDR_WAFER_ID);
							if (tr != null)
								tr.MemoryData.Add(ADDR_WAFER_ID, (byte)wrpr.Value);
							// The wafer ID keeps the full read value, while MemoryData stores only
							// its low byte.
							waferid = wrpr.Value;
							if (tr != null)
								tr.Value = waferid;
							break;
						case TEST_NAME_TSMC:
							for (int i = 0; i < ADDR_TSMC_LOT_ID.Length; i++)
							{
								ushort addr = ADDR_TSMC_LOT_ID[i];
								ReadParameterResult rpri = InterfaceBoard.Instance.Read(addr);
								if (tr != null)
									tr.MemoryData.Add(addr, (byte)rpri.Value);
								// Each of the six registers contributes one ASCII character to the
								// lot ID, in address order.
								tsmcid += Encoding.ASCII.GetString(new byte[] { (byte)rpri.Value });
							}
							if (tr != null)
							{
								// The lot result is 1 only when the six characters are all
								// letters, digits or underscores; an empty or partly unprogrammed
								// ID gives 0.
								if (Regex.IsMatch(tsmcid, "^[a-zA-Z0-9_]+$"))
									tr.Value = 1;
								else
									tr.Value = 0;
							}

							break;
						default:
							break;
					}
					// BLOCK is reserved for the block score that Execute adds afterwards.
					if (!res.Equals(Test.BLOCK_KEY) && tr != null)
						this.Results.Add(res, tr);
				}

				// Replaces the empty placeholder made at the start, so readers only see the full
				// record once all reads have finished.
				this.DIDataResult = new DeviceChipWaferData(-1, this.ChipCondition, tsmcid, waferid, chipx, chipy);
			}
			else
			{
				protocol.Abort = TestAbortReasonEnum.LimitsNotMet;
				throw new TestException("Aborting test as not all previous tests have been within limits.");
			}
		}

		public override string GetConditionString()
		{
			// Chip 0 means all chips and a negative value means none was chosen, so neither adds a
			// suffix.
			if (this.ChipCondition > 0)
				return string.Format("@ENC{0}", this.ChipCondition);
			else
				return string.Empty;
		}
	}
}
