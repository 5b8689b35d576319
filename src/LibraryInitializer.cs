using csem;
using csem.Serialization.ParameterNodes;

namespace Quanorix.API
{
	/// <summary>
	/// Helper class for the dynamic library initialization process.
	/// </summary>
	class LibraryInitializer : ModuleInitializer
	{
		/// <summary>
		/// Registers every serializable type in this assembly so the parameter-node serializer can
		/// resolve them when loading.
		/// </summary>
		protected override void OnInitialize()
		{
			ParameterNode.RegisterAllSerializableTypes(this.Assembly);
		}
	}
}
