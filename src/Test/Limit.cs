using csem.DataBinding;
using System.ComponentModel;

namespace Quanorix.API.Test
{
	/// <summary>
	/// Generic implementation of an assembly line test limit. These are specified before tests are executed and are associated with a test.
	/// </summary>
	public class Limit : TestSequenceElement
	{
		/// <summary>
		/// Gets the maximum valid test value.
		/// </summary>
		public double Maximum
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the minimum valid test value.
		/// </summary>
		public double Minimum
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the value added to the block result for this limit.
		/// </summary>
		[Category("Block")]
		public int BlockValue
		{
			get;
			set;
		}

		public override string ToString()
		{
			// The "#.##" format prints zero as an empty string, so a zero bound appears as "Min.
			// ".
			return "Min. " + this.Minimum.ToString("#.##") + "/ Max. " + this.Maximum.ToString("#.##");
		}

		/// <summary>
		/// Gets or sets the unit of this limit.
		/// </summary>
		public string Unit { get; set; } = "";
	}
}
