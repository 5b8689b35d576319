using csem.DataBinding;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using Quanorix.API.Product;

namespace Quanorix.API.Test
{
	/// <summary>
	/// This class represents a test protocol. It contains all information concerning the following test (settings, operator, the product, etc.)
	/// </summary>
	public class TestProtocol : NotifyPropertyChanged
	{
		/// <summary>
		/// Gets the product which was tested
		/// </summary>
		public Product.Product Product
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the operator.
		/// </summary>
		public string Operator { get; set; } = string.Empty;

		/// <summary>
		/// Gets the choices that were made by the user before test.
		/// </summary>
		public ProductConfiguration UserChoice { get; set; }

		/// <summary>
		/// Gets or sets the database ID of this TestProtocol instance. should be -1 if no value was set.
		/// </summary>
		public int ID { get; set; } = -1;

		/// <summary>
		/// Gets or sets whether all results where within limits or not. Setting this value to false inside a test will cause the test sequence to abort.
		/// </summary>
		public bool AllInLimits { get; set; } = true;

		/// <summary>
		/// Gets or sets whether this test sequence has thrown any exception
		/// </summary>
		public bool HasThrownException { get; set; } = false;

		/// <summary>
		/// Gets or sets whether this test sequence should be aborted and why.
		/// </summary>
		public TestAbortReasonEnum Abort
		{
			// Tests check this before running, so setting any reason other than NotAborted skips
			// every later test in the sequence.
			get
			{
				return this._abort;
			}
			set
			{
				ChangeProperty(ref this._abort, value);
			}
		}

		/// <summary>
		/// Starts as NotAborted so a new protocol lets the first test run.
		/// </summary>
		private TestAbortReasonEnum _abort = TestAbortReasonEnum.NotAborted;

		/// <summary>
		/// Constructor for a new TestProtocol instance.
		/// </summary>
		/// <param name="op">The name of the operator.</param>
		/// <param name="prod">The product that was tested.</param>
		/// <param name="pc">The product configuration.</param>
		public TestProtocol(string op, Product.Product prod, ProductConfiguration pc)
		{
			// ID stays -1 until a database record is assigned, and results created before that
			// carry -1 as their protocol ID.
			this.Operator = op;
			this.Product = prod;
			this.UserChoice = pc;
		}
	}
}
