/*
 * Base for serialisable configuration choices identified by a code and an option byte, with an
 * optional description for display. Equality compares both code and option, while the hash uses
 * the code alone, so equal options hash alike and options sharing a code collide.
 */
using csem.DataBinding;
using csem.Serialization.ParameterNodes;
using Quanorix.API.Definitions;
using System;

namespace Quanorix.API.Product
{
  [ParameterNode(true, true)]
  public abstract class ConfigurationOption : NotifyPropertyChanged
  {
    [ParameterNodeProperty]
    public Int16 Code { get; set; }
    [ParameterNodeProperty]
    public string Description { get; set; } = string.Empty;
    [ParameterNodeProperty]
    public byte Option { get; set; }
    protected ConfigurationOption() : base() { }
    protected ConfigurationOption(Int16 code, byte opt) : base()
    {
      Code = code;
      Option = opt;
    }
    public override string ToString()
    {
      // With no description only the option number is shown, e.g. "3"; otherwise the result reads
      // "3 - text".
      if (Description == string.Empty)
        return string.Format("{0}", Option);
      else
        return string.Format("{0} - {1}", Option, Description);
    }
    public override int GetHashCode()
    {
      return Code.GetHashCode();
    }
    public override bool Equals(object obj)
    {
      if (obj is ConfigurationOption oo)
        return oo.Option == Option && oo.Code == Code;
      return false;
    }
    /// <summary>
    /// A null left operand equals only null.
    /// </summary>
    public static bool operator ==(ConfigurationOption oo1, ConfigurationOption oo2)
    {
      if (oo1 is null)
        return oo2 is null;
      else
        return oo1.Equals(oo2);
    }
    public static bool operator !=(ConfigurationOption oo1, ConfigurationOption oo2)
    {
      // Negates operator ==, so two nulls are not unequal, while a null compared with an instance
      // is.
      return oo1 is null ? !(oo2 is null) : !oo1.Equals(oo2);
    }
  }
}
