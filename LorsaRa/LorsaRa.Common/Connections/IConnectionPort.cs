namespace LorsaRa.Common.Connections
{
	/// <summary>
	/// A place of an item where another item is connected (a shaft, a pipe end, a cable entry).
	/// </summary>
	public interface IConnectionPort
	{
		/// <summary>
		/// Takes the description of the port (its place, direction and size) given by the item's
		/// data.
		/// </summary>
		void SetupPort(object portData);
	}
}
