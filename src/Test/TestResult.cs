using System.Collections.Generic;

namespace Quanorix.API.Test
{
	/// <summary>
	/// This class holds test results. It follows relational convention (value objects only operated in association with a TestProtocol entity).
	/// </summary>
	public class TestResult
	{
		/// <summary>
		/// Gets the name of the test this result originates from.
		/// </summary>
		public string TestName
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the test result and can also act as intermediate value provider. This value is not calculated in the constructor, but is directly accessible.
		/// </summary>
		public double Value { get; set; } = double.NaN;

		/// <summary>
		/// Gets the id of the protocol to which this result is referenced.
		/// </summary>
		public int ProtocolID
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the limit with which the test result of this test has been tested.
		/// </summary>
		public Limit Limits
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the unit with which the test result of this test has been tested. This is a convenience property, provided mainly for the database.
		/// </summary>
		public string Unit
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the flag that contains the information whether this result is within all given limits.
		/// </summary>
		public bool IsOK
		{
			get
			{
				// With no limit a result never passes, and a NaN value fails both comparisons;
				// both bounds are inclusive.
				return this.Limits != null && this.Value <= this.Limits.Maximum && this.Value >= this.Limits.Minimum;
			}
		}

		/// <summary>
		/// Gets a dictionary of memory values read during this test (i.e. ENC -> COM ADDR to ADDR).
		/// </summary>
		public Dictionary<ushort, byte> MemoryData { get; private set; } = new Dictionary<ushort, byte>();

		/// <summary>
		/// Gets a raw data list of all bytes returned from the table (i.e. ENC -> COM ADDR from ADDR to ADDR)
		/// </summary>
		public List<byte> Data { get; private set; } = new List<byte>();

		/// <summary>
		/// Gets the number of the encoder chip that was read from.
		/// </summary>
		public int ChipNbrInDevice { get; private set; }

		public TestResult(string testResultName, int protocolID, Limit lim, int chipNbrInDevice)
		{
			this.TestName = testResultName;
			this.Limits = lim;
			// The unit is copied once when the result is created, so later changes to the limit's
			// unit do not reach it.
			this.Unit = lim?.Unit ?? string.Empty;
			this.ProtocolID = protocolID;
			// 0 means all chips and a negative value none was chosen; Execute writes the @ENC
			// suffix in its log only for values above 0.
			this.ChipNbrInDevice = chipNbrInDevice;
		}
	}
}
