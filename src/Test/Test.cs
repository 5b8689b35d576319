using csem.Log;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Quanorix.API.Test
{
	/// <summary>
	/// Base class for all executable tests: Execute runs the subclass step, then checks each result
	/// against its limit and sums the block score.
	/// </summary>
	public abstract class Test : TestSequenceElement, ICloneable
	{
		public enum TestStateEnum
		{
			IDLE,
			ONGOING,
			FINISHED
		}

		public enum OverallTestResultEnum
		{
			SUCCEEDED,
			FAILED,
			FAILED_BUT_DISABLED
		}

		/// <summary>
		/// The name of the block result.
		/// </summary>
		public const string BLOCK_KEY = "BLOCK";

		private TestStateEnum _state;
		private int _activeChipIndex;	// Current chip displayed (Always the active chip. Only one chip at the time is monitored)
		/// <summary>
		/// -1 means no chip was chosen, 0 means all chips, and n selects chip n.
		/// </summary>
		private int _chipCondition = -1;// User chosen value (All -> Only for tests who support multi chips. (Cindy, Supply) Otherwise, the same as the active chip

		public event EventHandler<EventArgs> Finished;

		/// <summary>
		/// Gets or sets the Chip Condition. Chip 0 => Chip = All // Chip n => Chip = n
		/// </summary>
		public int ChipCondition
		{
			get { return this._chipCondition; }
			private set
			{
				this._chipCondition = value;
				// Chip numbers count from 1 and the index from 0, so Chip=2 selects index 1; all
				// chips and no choice both select index 0.
				if (_chipCondition > 0) // 0 = All
					ActiveChipIndex = _chipCondition - 1; // Index starts with 0;
				else
					ActiveChipIndex = 0;
			}
		}

		/// <summary>
		/// Gets the current state of this test.
		/// </summary>
		public TestStateEnum State
		{
			get
			{
				return this._state;
			}
			protected set
			{
				ChangeProperty(ref this._state, value, nameof(State));
			}
		}

		/// <summary>
		/// Index of the current chip which is executed. If multi chips are activated (using the _chipCondition).
		/// </summary>
		public int ActiveChipIndex
		{
			get
			{
				return _activeChipIndex;
			}
			private set
			{
				ChangeProperty(ref _activeChipIndex, value, nameof(ActiveChipIndex));
			}
		}

		/// <summary>
		/// Gets or sets the name of this test.
		/// </summary>
		[Category("Element")]
		[Description("Test element name.")]
		public string Name
		{
			get
			{
				// The condition suffix is part of the name, so the logger name and block result
				// name change with the conditions.
				return _name + GetConditionString();
			}
			set
			{
				ChangeProperty(ref _name, value);
				UpdateLoggerName();
			}
		}

		protected void UpdateLoggerName()
		{
			_logger = new Logger("Test_" + Name);
		}

		/// <summary>
		/// Returns true if this test has been executed and there are results available which are all within limits.
		/// </summary>
		[Category("Result")]
		public bool IsOK
		{
			get
			{
				// A run that produced no results counts as passed; a test that never ran never
				// does.
				if (this.HasExecuted && Results != null)
					return Results.Count > 0 && Results.Values.All(x => x.IsOK) || Results.Count == 0;

				else
					return false;
			}
		}

		/// <summary>
		/// Returns true if the block test is successful.
		/// </summary>
		public bool BlockIsOK
		{
			get
			{
				// Throws before the first execution with a protocol, because BlockResult is only
				// created then.
				return BlockResult.IsOK;
			}
		}

		protected TestResult BlockResult
		{
			get
			{
				return this._blockRes;
			}
			set
			{
				ChangeProperty(ref this._blockRes, value);
			}
		}

		private TestResult _blockRes;

		private bool _hasExecuted;

		/// <summary>
		/// Returns true if this test has been executed.
		/// </summary>
		[Category("Result")]
		public bool HasExecuted
		{
			get
			{
				return this._hasExecuted;
			}
			protected set
			{
				ChangeProperty(ref this._hasExecuted, value);
			}
		}

		/// <summary>
		/// Array that contains all names for possible results of the extending test class.
		/// </summary>
		public string[] AvailableTestResultNames { get; protected set; } = new string[0];

		private string _name = "N/A";

		/// <summary>
		/// This dictionary associates test result names to limits. The limits where loaded from the selected limit file before test executio.
		/// </summary>
		[Category("Result")]
		public Dictionary<string, Limit> Limits { get; set; } = new Dictionary<string, Limit>();

		/// <summary>
		/// Gets the test results of this test.
		/// </summary>
		[Category("Result")]
		public Dictionary<string, TestResult> Results { get; protected set; } = new Dictionary<string, TestResult>();

		/// <summary>
		/// Constructor for the abstract test class. Specifies the name of the particular executable test sequence element.
		/// </summary>
		/// <param name="name">The name of this test sequence element.</param>
		public Test(string name)
		{
			Name = name;
			_logger = new Logger("Test_" + Name);
		}

		/// <summary>
		/// Applies the given conditions (key=value pairs) to this test.
		/// </summary>
		/// <param name="conditions"></param>
		public virtual void SetConditions(string[] conditions)
		{
			foreach (var condition in conditions)
			{
				var values = condition.Split('=');
				if (values.Length == 2)
					if (values[0] == "Chip")
					{
						if (values[1] == "All")
							ChipCondition = 0;
						else
						{
							short val;
							// A non-numeric chip value is ignored and the previous chip condition
							// stays.
							if (short.TryParse(values[1], out val))
								ChipCondition = val;
						}
					}
			}
		}

		/// <summary>
		/// Returns the conditions string for this test.
		/// 
		/// i.e. @2000 (only conditions)
		/// i.e. @5000,ENC1 (conditions + chip condition)
		/// i.e. ENC1 (only chip condition)
		/// </summary>
		/// <returns></returns>
		public virtual string GetConditionString()
		{
			return string.Empty;
		}

		public virtual void Prepare(TestProtocol p)
		{
		}

		public virtual void Finish()
		{
		}

		public void Reset()
		{
			Results.Clear();
			State = TestStateEnum.IDLE;
		}

		/// <summary>
		/// Executes the test.
		/// </summary>
		public virtual void Execute(TestProtocol protocol)
		{
			if (Enabled)
			{
				try
				{
					// Without a protocol the test still runs, but no block score or limit
					// evaluation is done.
					if (protocol == null || protocol.Abort == TestAbortReasonEnum.NotAborted)
					{
						State = TestStateEnum.ONGOING;
						Results.Clear();

						if (protocol != null)
						{
							// Created before the subclass step so BlockIsOK refers to this run's
							// score.
							BlockResult = new TestResult(Name, protocol.ID, Limits.ContainsKey(BLOCK_KEY) ? Limits[BLOCK_KEY] : null, ChipCondition);
						}

						Stopwatch sw = new Stopwatch();
						sw.Start();

						Prepare(protocol);
						execSpezialized(protocol);
						Finish();

						HasExecuted = true;
						sw.Stop();

						if (BlockResult != null)
							BlockResult.Value = 0.0;

						if (protocol != null)
						{
							// Calc overall result
							foreach (var name in Results.Keys)
							{
								var res = Results[name];
								// Comparing with NaN using != is always true, so results without a
								// value are evaluated too; a NaN value then fails IsOK.
								if (res?.Value != double.NaN)
								{
									if (res.Limits == null)
									{
										_logger.Info($"{name}: {res.Value} [{res.Unit}]. No limits specified.");
									}
									else
									{
										if (res.ChipNbrInDevice <= 0)
										{
											_logger.Debug($"{name}: {res.Value} [{res.Unit}]. Limits {res.Limits?.Minimum ?? 0}/{res.Limits?.Maximum ?? 0} [{res.Unit}], {(res.IsOK ? "Succeeded" : "Failed")}{(res.Limits?.Enabled ?? true ? "" : ", Disabled")}", "USER");
										}
										else
										{
											_logger.Debug($"{name}@ENC{res.ChipNbrInDevice}: {res.Value} [{res.Unit}]. Limits {res.Limits?.Minimum ?? 0}/{res.Limits?.Maximum ?? 0} [{res.Unit}], {(res.IsOK ? "Succeeded" : "Failed")}{(res.Limits?.Enabled ?? true ? "" : ", Disabled")}", "USER");
										}
									}

									if (!res.IsOK)
									{
										// A failing enabled limit stops the sequence; a disabled
										// limit that fails still adds its block value, as a
										// passing result does.
										if (res.Limits?.Enabled ?? true)
											protocol.AllInLimits = false;
										else if (BlockResult != null)
											BlockResult.Value += res.Limits?.BlockValue ?? 0;
									}
									else if (BlockResult != null)
									{
										BlockResult.Value += res.Limits?.BlockValue ?? 0;
									}
								}
							}

							// Added after the loop so the block entry is not scored against
							// itself; without a BLOCK limit it fails, as any result without a limit.
							Results[BLOCK_KEY] = BlockResult;
							if (BlockResult.ChipNbrInDevice <= 0)
							{
								_logger.Debug($"{BLOCK_KEY}: {BlockResult.Value} [{BlockResult.Unit}]. Limits {BlockResult.Limits?.Minimum ?? 0}/{BlockResult.Limits?.Maximum ?? 0} [{BlockResult.Unit}], {(BlockResult.IsOK ? "Succeeded" : "Failed")}, Duration: {sw.ElapsedMilliseconds} [ms]", "USER");
							}
							else
							{
								_logger.Debug($"{BLOCK_KEY}@ENC{ BlockResult.ChipNbrInDevice}: {BlockResult.Value} [{BlockResult.Unit}]. Limits {BlockResult.Limits?.Minimum ?? 0}/{BlockResult.Limits?.Maximum ?? 0} [{BlockResult.Unit}], {(BlockResult.IsOK ? "Succeeded" : "Failed")}, Duration: {sw.ElapsedMilliseconds} [ms]", "USER");
							}

							if (!BlockResult.IsOK)
							{
								protocol.AllInLimits = false;
							}
						}
					}
				}
				catch (Exception e)
				{
					_logger.Error($"Test failed! {e}");
					if (protocol != null)
						protocol.AllInLimits = false;

					// A deliberate abort on earlier limits is kept apart from unexpected errors.
					if (protocol != null && protocol.Abort != TestAbortReasonEnum.LimitsNotMet)
						protocol.HasThrownException = true;
					try
					{
						// The sensor is reset on a best-effort basis; a board error here must not
						// hide the original failure.
						InterfaceBoard.Instance.ResetSensor();
					}
					catch (Quanorix.API.Exceptions.AssistException) { }
				}
				finally
				{
					State = TestStateEnum.FINISHED;
					// Raised even after a failure so listeners always see the end of the test.
					Finished?.Invoke(this, new EventArgs());
				}
			}
		}

		protected abstract void execSpezialized(TestProtocol protocol);

		public object Clone()
		{
			// Shallow copy: Limits, Results and AvailableTestResultNames stay shared with the
			// original, so running a clone changes the original's results.
			return MemberwiseClone();
		}
	}
}
