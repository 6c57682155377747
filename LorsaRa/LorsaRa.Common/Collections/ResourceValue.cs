namespace LorsaRa.Common.Collections
{
	/// <summary>
	/// A resource value looked up in the resource sets that the program registers.
	/// </summary>
	public class ResourceValue<T> : ResourceValueBase<T>
	{
		public ResourceValue(string name) : base(name)
		{
		}

		/// <summary>
		/// The value of <paramref name="name"/> in the current UI culture.
		/// </summary>
		public static T GetValue(string name) => new ResourceValue<T>(name).Current;

		/// <summary>
		/// The library's own texts are asked first.
		/// </summary>
		protected override System.Resources.ResourceManager ResourceManager => LorsaRa.Common.Properties.Resources.ResourceManager;

		/// <summary>
		/// Builds resource values from their saved name.
		/// </summary>
		public new class Activator : ResourceValueBase<T>.Activator
		{
			protected override ResourceValueBase<T> DoCreateObject(string name) => new ResourceValue<T>(name);
		}
	}
}
