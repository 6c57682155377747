using LorsaRa.Common;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// An item shown in lists by its name.
	/// </summary>
	public abstract class ItemWithName : NotifyPropertyChange
	{
		public string Name { get; protected set; }
	}
}
