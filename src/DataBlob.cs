using csem.DataBinding;
using System.ComponentModel;
using System.Text;

namespace Quanorix.API
{
	/// <summary>
	/// A data storage object that can be saved and loaded using the <see cref="csem.Serialization"/> binary serializer system.
	/// </summary>
	public class DataBlob : NotifyPropertyChanged
	{
		/// <summary>
		/// Gets or sets the data of this data blob. This is a byte array.
		/// </summary>
		[Browsable(false)]
		public byte[] Data { get; set; }

		/// <summary>
		/// Retrieves the data in the <see cref="DataBlob"/> <see cref="Data"/> field as an ANSI decoded representation.
		/// </summary>
		public string DataString
		{
			// Encoding.Default is the machine's active ANSI code page, so the same bytes can
			// decode differently on another station; Data must not be null or GetString throws.
			get { return Encoding.Default.GetString(Data); }
		}

		/// <summary>
		/// Takes a given string and converts it into an ANSI encoded byte array.
		/// </summary>
		public static byte[] StringToBlobArray(string data)
		{
			// Uses the same code page as DataString, so a round trip keeps only characters that
			// code page can represent.
			return Encoding.Default.GetBytes(data);
		}
	}
}
