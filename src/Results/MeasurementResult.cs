using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using System;
using System.Collections.Generic;

namespace Quanorix.API.Results
{
  /// <summary>
  /// Same data as a measurement, kept as its own type.
  /// </summary>
  public class LinearisationResult : MeasurementResult
  {
    public LinearisationResult() { }
  }

  public class MeasurementResult : BaseResult
  {
    public MeasurementModeEnum MeasurementMode { get; set; }
    /// <summary>
    /// Single-chip view of the first entry of AllChipConfigurations; reads null when the list is
    /// empty, and setting on an empty list appends.
    /// </summary>
    public EncoderConfiguration SingleTrackConfiguration
    {
      get
      {
        if (AllChipConfigurations.Count > 0)
          return AllChipConfigurations[0];
        else
          return null;
      }
      set
      {
        if (AllChipConfigurations.Count > 0)
          AllChipConfigurations[0] = value;
        else
          AllChipConfigurations.Add(value);
      }
    }

    /// <summary>
    /// Index 0 is the configuration shown by SingleTrackConfiguration.
    /// </summary>
    public List<EncoderConfiguration> AllChipConfigurations = new List<EncoderConfiguration>();

    /// <summary>
    /// Gets the list of measurement points. The list can be added by pairs, [0] and [1] for chip 1, and [2] and [3] for chip 2.
    /// If only one chip is used then [0] and [1] will be used
    /// </summary>
    /// <remarks> The 4th value is set when reaching the target change control (TCC) frequency.</remarks>
    public List<Tuple<DateTime, double, double, double, double>> Points { get; private set; } = new List<Tuple<DateTime, double, double, double, double>>();

    public double ReferenceEncoderResolution { get; set; }

    public MeasurementResult() { }
  }
}
