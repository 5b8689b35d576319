/*
 * Measures supply voltage and current under startup conditions selected by Voltage, Calibrated and
 * the Assist flag. execSpezialized runs a sequence of StartupConditionEnum values, and performTest
 * drives InterfaceBoard for each, keeps the last board reply in BoardResult and, in its finally
 * block, adds one voltage and one current TestResult to Results, with 0.0 values when measuring
 * failed. When Calibrated and turbo mode is on, the CT step also stores VDD_CAL and IDD_CAL, which
 * the later AP step subtracts to give dIDD_AP-CAL, so CT must run before AP. SetConditions reads
 * Voltage= and Calibrated=, which also appear in the condition string.
 */
using Quanorix.API.Definitions;
using Quanorix.API.FileImport;
using Quanorix.API.Hardware;
using Quanorix.API.Product;
using Quanorix.API.Results;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Quanorix.API.Test
{
	/// <summary>
	/// This test measures the supply voltage and current of a product in its different startup conditions.
	/// </summary>
	public class SupplyTest : Test
	{
		/// <summary>
		/// V3/V2 map to the LV result names, CT5V/CT3V3 to CT, AP5V/AP3V3 to AP.
		/// </summary>
		private enum StartupConditionEnum
		{
			V3,
			V2,
			CT5V,
			CT3V3,
			AP5V,
			AP3V3
		}

		/// <summary>
		/// Holds the board result of the last supply measurement.
		/// </summary>
		[Browsable(false)]
		public SupplyResult BoardResult
		{
			get;
			set;
		}

		/// <summary>
		/// Determines the type of the contained supply test.
		/// </summary>
		[Category("Test")]
		public VoltageEnum Voltage
		{
			get
			{
				return this._voltage;
			}
			set
			{
				ChangeProperty(ref this._voltage, value);
				// Name includes GetConditionString, which contains Voltage, so the logger is
				// rebuilt with the new name.
				UpdateLoggerName();
			}
		}
		private VoltageEnum _voltage;

		/// <summary>
		/// Set only through SetConditions; turns on the CT calibration readings and the AP step
		/// regardless of the Assist flag.
		/// </summary>
		public bool Calibrated
		{
			get
			{
				return this._calibrated;
			}
			private set
			{
				ChangeProperty(ref _calibrated, value);
				UpdateLoggerName();
			}
		}
		private bool _calibrated;

		public SupplyTest() : base("Supply")
		{
			// Base names used as Results and Limits keys; each stored TestResult's own name adds
			// the condition string.
			this.AvailableTestResultNames = new string[] { "VDD_LV", "IDD_LV", "VDD_CT", "IDD_CT", "VDD_AP", "IDD_AP",
				"VDD_CAL", "IDD_CAL", "dIDD_AP-CAL"};
		}

		public override string GetConditionString()
		{
			// For example Voltage V5, Calibrated true and ChipCondition 2 give
			// "@V5,Calibrated=True,ENC2".
			string str = string.Format("@{0}", Voltage);
			if (Calibrated)
				str += string.Format(",Calibrated={0}", Calibrated);
			if (ChipCondition > 0)
				str += string.Format(",ENC{0}", ChipCondition);

			return str;
		}

		public override void SetConditions(string[] conditions)
		{
			// The base class handles Chip=; entries that do not split into exactly two parts at
			// '=' are skipped.
			base.SetConditions(conditions);

			foreach (var condition in conditions)
			{
				var values = condition.Split('=');
				if (values.Length == 2)
					switch (values[0])
					{
						case "Voltage":
							VoltageEnum volt;
							// An unknown Voltage value stops loading with FileReaderException,
							// whereas an unparsable Calibrated value leaves the property
							// unchanged.
							if (Enum.TryParse(values[1], out volt))
								Voltage = volt;
							else
								throw new FileReaderException("Invalid value for Voltage choice of SupplyTest.");
							break;

						case "Calibrated":
							bool cal;
							if (bool.TryParse(values[1], out cal))
								Calibrated = cal;
							break;
					}
			}
		}

		protected override void execSpezialized(TestProtocol protocol)
		{
			// Each branch runs a low-voltage check, then the CT start, then AP only when
			// Calibrated or on an Assist; any other Voltage value runs nothing.
			switch (Voltage)
			{
				case VoltageEnum.V5:
					if (GlobalDefinitions.IsAssist)
						performTest(StartupConditionEnum.V2, protocol);
					else
						performTest(StartupConditionEnum.V3, protocol);
					performTest(StartupConditionEnum.CT5V, protocol);
					if (Calibrated || GlobalDefinitions.IsAssist)
					{
						// Must come after CT, because the AP step reads the IDD_CAL result that CT
						// stored.
						performTest(StartupConditionEnum.AP5V, protocol);
					}
					break;
				case VoltageEnum.V3V3:
					performTest(StartupConditionEnum.V2, protocol);
					performTest(StartupConditionEnum.CT3V3, protocol);
					if (Calibrated || GlobalDefinitions.IsAssist)
					{
						performTest(StartupConditionEnum.AP3V3, protocol);
					}
					break;
			}
		}

		private void performTest(StartupConditionEnum condition, TestProtocol protocol)
		{
			BoardResult = null;

			// Chosen before the try so the finally block can always store a result pair.
			string voltageName = "";
			string currentName = "";
			double vdd = 0.0;
			double cur = 0.0;

			switch (condition)
			{
				case StartupConditionEnum.V3:
				case StartupConditionEnum.V2:
					voltageName = "VDD_LV";
					currentName = "IDD_LV";
					break;
				case StartupConditionEnum.CT5V:
				case StartupConditionEnum.CT3V3:
					voltageName = "VDD_CT";
					currentName = "IDD_CT";
					break;
				case StartupConditionEnum.AP5V:
				case StartupConditionEnum.AP3V3:
					voltageName = "VDD_AP";
					currentName = "IDD_AP";
					break;
			}

			try
			{		
				switch (condition)
				{
					case StartupConditionEnum.V2:
						BoardResult = InterfaceBoard.Instance.Check2V();
						break;
					case StartupConditionEnum.V3:
						BoardResult = InterfaceBoard.Instance.Check3V();
						break;
					case StartupConditionEnum.CT5V:
						{
							// Up to three attempts, each setting VDD and starting CT; the loop
							// ends early once every sensor, both on a twin chip, reports one of
							// the accepted version values, and after three misses BoardResult
							// holds the last attempt's reply.
							for (int repeat = 0; repeat < 3; repeat++)
							{
								InterfaceBoard.Instance.SetVDDValue(5.0, true);
								BoardResult = InterfaceBoard.Instance.StartCT();

								if (BoardResult.Status == ResultStatus.Success)
								{
									InterfaceBoard.Instance.SetSensor(1);
									ReadParameterResult ver1 = InterfaceBoard.Instance.GetVersion();
									ReadParameterResult ver2;
									if (InterfaceBoard.Instance.IsTwinChip)
									{
										InterfaceBoard.Instance.SetSensor(2);
										ver2 = InterfaceBoard.Instance.GetVersion();
									}
									else
										ver2 = ver1;
									// Same accepted version set as the 3.3 V path; both blocks have
									// to be kept in step.
									if ((ver1.Value == 0x800 || ver1.Value == 0x703 || ver1.Value == 0x500) &&
										(ver2.Value == 0x800 || ver2.Value == 0x703 || ver2.Value == 0x500))
										break; // Exit for loop
								}
							}
						}
						break;
					case StartupConditionEnum.AP5V:
						InterfaceBoard.Instance.SetVDDValue(5.0, true);
						BoardResult = InterfaceBoard.Instance.StartAP();
						break;
					case StartupConditionEnum.CT3V3:
						{
							for (int repeat = 0; repeat < 3; repeat++)
							{
								// Same retry scheme as the 5 V CT branch, at 3.3 V.
								InterfaceBoard.Instance.SetVDDValue(3.3, true);
								BoardResult = InterfaceBoard.Instance.StartCT();

								if (BoardResult.Status == ResultStatus.Success)
								{
									InterfaceBoard.Instance.SetSensor(1);
									ReadParameterResult ver1 = InterfaceBoard.Instance.GetVersion();
									ReadParameterResult ver2;
									if (InterfaceBoard.Instance.IsTwinChip)
									{
										InterfaceBoard.Instance.SetSensor(2);
										ver2 = InterfaceBoard.Instance.GetVersion();
									}
									else
										ver2 = ver1;
									if ((ver1.Value == 0x800 || ver1.Value == 0x703 || ver1.Value == 0x500) &&
										(ver2.Value == 0x800 || ver2.Value == 0x703 || ver2.Value == 0x500))
										break; // Exit for loop
								}
							}

						}
						break;
					case StartupConditionEnum.AP3V3:
						InterfaceBoard.Instance.SetVDDValue(3.3, true);
						// Wait for the chip to settle/calm down
						// 500ms are not enough when some chips fail user memory initialization, we need more time to avoid strange false negative results
						Thread.Sleep(700);
						BoardResult = InterfaceBoard.Instance.StartAP();
						break;
				}

				// A null or unsuccessful reply stores the result pair with 0.0 values.
				if (BoardResult != null && BoardResult.Status == ResultStatus.Success)
				{
					if (condition == StartupConditionEnum.CT5V || condition == StartupConditionEnum.CT3V3)
					{
						vdd = BoardResult.SupplyVoltage;
						cur = BoardResult.SupplyCurrent;

						// Calibration runs only when Calibrated and the board reports turbo mode;
						// otherwise no IDD_CAL result exists and the AP step skips dIDD_AP-CAL.
						if (Calibrated && InterfaceBoard.Instance.IsTurboMode)
						{
							// Clears the top bit of parameter 4, e.g. 0xC1 becomes 0x41, before
							// calibrating.
							byte turboflags = (byte)InterfaceBoard.Instance.ReadParameter(4).Value;
							turboflags &= 0x7F; // Deactivate TURBO
							InterfaceBoard.Instance.WriteParameter(4, turboflags);

							if (InterfaceBoard.Instance.IsTwinChip)
							{
								InterfaceBoard.Instance.SwitchSensor();

								byte turboflags2 = (byte)InterfaceBoard.Instance.ReadParameter(4).Value;
								turboflags2 &= 0x7F;
								InterfaceBoard.Instance.WriteParameter(4, turboflags2);

								InterfaceBoard.Instance.SwitchSensor();
							}

							double vdd_cal = 0.0;
							double cur_cal = 0.0;
							try
							{
								InterfaceBoard.Instance.Calibrate();
								if (condition == StartupConditionEnum.CT3V3)
									Thread.Sleep(100);
								// Read the operating current for 100 cycles
								List<double> testCal = new List<double>();
								// The minimum of 100 power readings is used, so a single high
								// reading does not raise the current; voltage still comes from the
								// CT reply.
								for (int i = 0; i < 100; i++)
								{
									SupplyResult res = InterfaceBoard.Instance.ReadPower();
									testCal.Add(res.SupplyCurrent);
								}
								vdd_cal = BoardResult.SupplyVoltage;
								cur_cal = testCal.Min();
							}
							catch // Supply problem when sending "Calibrate" command
							{
								_logger.Debug("VDD_CAL: Assist detected a supply voltage issue when sending the \"Calibrate\" command.", "USER");
							}
							finally
							{
								// Runs even when Calibrate or a reading threw and was caught
								// above, storing 0.0 for both values in that case.
								string calVolName = "VDD_CAL";
								string calCurName = "IDD_CAL";

								TestResult vr = new TestResult(calVolName + GetConditionString(), protocol?.ID ?? -1, Limits.ContainsKey(calVolName) ? Limits[calVolName] : null, ChipCondition);
								TestResult cr = new TestResult(calCurName + GetConditionString(), protocol?.ID ?? -1, Limits.ContainsKey(calCurName) ? Limits[calCurName] : null, ChipCondition);
								vr.Value = vdd_cal;
								cr.Value = cur_cal;
								Results.Add(calVolName, vr);
								Results.Add(calCurName, cr);
							}
						}
					}
					else if (condition == StartupConditionEnum.AP5V || condition == StartupConditionEnum.AP3V3)
					{
						voltageName = "VDD_AP";
						currentName = "IDD_AP";

						// Same minimum-of-100 scheme; the sensor reset for AP conditions happens
						// here, not after the branches.
						List<double> testSupply = new List<double>();
						for (int i = 0; i < 100; i++)
						{
							SupplyResult res = InterfaceBoard.Instance.ReadPower();
							testSupply.Add(res.SupplyCurrent);
						}
						InterfaceBoard.Instance.ResetSensor();
						Thread.Sleep(50);
						vdd = BoardResult.SupplyVoltage;
						cur = testSupply.Min();
						// Needs IDD_CAL from the CT step of this run; e.g. IDD_AP 4.2 and IDD_CAL
						// 3.9 give 0.3.
						if (Calibrated && Results.ContainsKey("IDD_CAL"))
						{
							string diffCurName = "dIDD_AP-CAL";
							TestResult cr = new TestResult(diffCurName + GetConditionString(), protocol?.ID ?? -1, Limits.ContainsKey(diffCurName) ? Limits[diffCurName] : null, ChipCondition);
							cr.Value = cur - Results["IDD_CAL"].Value;
							Results.Add(diffCurName, cr);
						}
					}
					else
					{
						vdd = BoardResult.SupplyVoltage;
						cur = BoardResult.SupplyCurrent;
					}
				}

				if (condition != StartupConditionEnum.AP5V && condition != StartupConditionEnum.AP3V3)
				{
					InterfaceBoard.Instance.ResetSensor();
					Thread.Sleep(50);
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and flagged on the protocol instead of rethrown, so
				// execSpezialized still runs the remaining conditions.
				_logger.Error(ex);
				InterfaceBoard.Instance.ResetSensor();
				if (protocol != null)
					protocol.HasThrownException = true;
			}
			finally
			{
				// A null protocol gives ID -1; Results.Add throws if this name pair was already
				// stored in this Execute.
				TestResult vr = new TestResult(voltageName + GetConditionString(), protocol?.ID ?? -1, Limits.ContainsKey(voltageName) ? Limits[voltageName] : null, ChipCondition);
				TestResult cr = new TestResult(currentName + GetConditionString(), protocol?.ID ?? -1, Limits.ContainsKey(currentName) ? Limits[currentName] : null, ChipCondition);
				vr.Value = vdd;
				cr.Value = cur;

				Results.Add(voltageName, vr);
				Results.Add(currentName, cr);
			}
		}
	}
}
