using System.Runtime.CompilerServices;
using LorsaRa.Common.Collections;

namespace LorsaRa.Modelling.Properties
{
	static class ResourceRegistration
	{
		/// <summary>
		/// The names of the library's properties and items (resource values) are looked up in its
		/// texts too.
		/// </summary>
		[ModuleInitializer]
		internal static void Register()
		{
			ResourceValue<string>.AddResourceSet(Resources.ResourceManager);
		}
	}
}
