/*
 * Holds the editable layout of a panel of chips: an X/Y/Z offset from the zero position, the X and
 * Y step between neighbouring chips, and the chip counts along X and Y. Each property keeps its
 * value in a backing field and is set through ChangeProperty. The System.ComponentModel attributes
 * group the properties into Offset, Step and Pieces and give them display names and descriptions
 * with units.
 */
using System.ComponentModel;
using csem.DataBinding;

namespace Quanorix.API.Product
{
  public class PanelMapping : NotifyPropertyChanged
  {
    #region Offset
    private double _x;
    /// <summary>
    /// The offsets and steps are plain doubles in millimetres, per their display names, and accept
    /// any value.
    /// </summary>
    [Category("Offset")]
    [DisplayName("X [mm]")]
    [Description("X offset from zero position")]
    public double X
    {
      get { return _x; }
      set { ChangeProperty(ref _x, value); }
    }

    private double _y;
    [Category("Offset")]
    [DisplayName("Y [mm]")]
    [Description("Y offset from zero position")]
    public double Y
    {
      get { return _y; }
      set { ChangeProperty(ref _y, value); }
    }

    private double _z;
    [Category("Offset")]
    [DisplayName("Z [mm]")]
    [Description("Z offset from zero position")]
    public double Z
    {
      get { return _z; }
      set { ChangeProperty(ref _z, value); }
    }

    #endregion

    #region Step
    private double _dx;
    [Category("Step")]
    [DisplayName("dX [mm]")]
    [Description("dX stepsize between two chips on panel")]
    public double DX
    {
      get { return _dx; }
      set { ChangeProperty(ref _dx, value); }
    }

    private double _dy;
    [Category("Step")]
    [DisplayName("dY [mm]")]
    [Description("dY stepsize between two chips on panel")]
    public double DY
    {
      get { return _dy; }
      set { ChangeProperty(ref _dy, value); }
    }
    #endregion

    #region Pieces
    /// <summary>
    /// The counts are ints with no range check here, so zero or negative values are stored as
    /// given.
    /// </summary>
    private int _nx;
    [Category("Pieces")]
    [DisplayName("nX [pieces]")]
    [Description("No. of chips in X direction")]
    public int NX
    {
      get { return _nx; }
      set { ChangeProperty(ref _nx, value); }
    }

    private int _ny;
    [Category("Pieces")]
    [DisplayName("nY [pieces]")]
    [Description("No. of chips in Y direction")]
    public int NY
    {
      get { return _ny; }
      set { ChangeProperty(ref _ny, value); }
    }
    #endregion
  }
}
