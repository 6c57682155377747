using LorsaRa.Common;
using LorsaRa.Common.Events;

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
