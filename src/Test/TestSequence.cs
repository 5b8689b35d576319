using Quanorix.API.Definitions;
using Quanorix.API.FileImport;
using System.Collections.ObjectModel;

namespace Quanorix.API.Test
{
	/// <summary>
	/// Class representing a quanorix product test sequence. A test sequence contains a collection of tests.
	/// </summary>
	public class TestSequence : DataBlob
	{
		/// <summary>
		/// Gets the tests contained in this test sequence.
		/// </summary>
		public ObservableCollection<Test> Tests
		{
			get
			{
				return this._tests;
			}
			protected set
			{
				// Replacing the whole collection raises a change notification; adding or removing
				// tests only notifies through the collection itself.
				ChangeProperty(ref this._tests, value);
			}
		}
		private ObservableCollection<Test> _tests = new ObservableCollection<Test>();
	}
}
