using csem.DataBinding;
using csem.Log;
using csem.Serialization.ParameterNodes;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using System.ComponentModel;

namespace Quanorix.API.Test
{
  /// <summary>
  /// Base for elements of a test sequence; property changes are raised through
  /// NotifyPropertyChanged so bound views update.
  /// </summary>
  public abstract class TestSequenceElement : NotifyPropertyChanged
  {
    protected Logger _logger;

    #region Properties

    /// <summary>
    /// Gets or sets a boolean value indicating whether the test element is enabled.
    /// </summary>
    /// <remarks>This property is used to enable or disable a test element within a test sequence.
    /// Enabled test elements will be executed during the sequence.
    /// Disabled elements can still appear in the UI and their results will be stored, but the results will not be taken into account in the end result.
    /// </remarks>
    [Category("Element")]
    [Description("Test element is enabled and will be performed during test sequence. Disabled TestBlocks will not be executed. Disabled Tests will be executed but the result not be accounted.")]
    public bool Enabled
    {
      get { return _enabled; }
      set { base.ChangeProperty(ref _enabled, value, "Enabled"); }
    }
    /// <summary>
    /// Defaults to true, so a newly created element takes part in the sequence until it is switched
    /// off.
    /// </summary>
    private bool _enabled = true;

    #endregion Properties
  }
}
