/*
 * Resolves named values of type T against this assembly's Properties.Resources. The nested
 * Activator creates instances by name through DoCreateObject.
 */
using System.Resources;
using LorsaRa.Common.Collections;

namespace BuildingDesign.Velnora
{

	public class ResourceValue<T> : ResourceValueBase<T>
	{
		public class Activator : ResourceValueBase<T>.Activator
		{
			#region Overrides of Activator

			protected override ResourceValueBase<T> DoCreateObject(string name)
			{
				return new ResourceValue<T>(name);
			}
			#endregion
		}
		public ResourceValue(string name) : base(name)
		{

		}

		/// <summary>
		/// The value of <paramref name="name"/> in the current UI culture.
		/// </summary>
		public static T GetValue(string name) => new ResourceValue<T>(name).Current;

		protected override ResourceManager ResourceManager
		{
			get
			{
				// Every instance reads from the same assembly-wide resource manager.
				return Properties.Resources.ResourceManager;
			}
		}
	}
}
