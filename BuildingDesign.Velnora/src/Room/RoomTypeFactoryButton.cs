using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.Project;

namespace BuildingDesign.Velnora.Room
{
	/// <summary>
	/// Chooses a room type through its <see cref="RoomTypeFactory"/>: the outdoor area types for
	/// an area or an area type, the interior room types otherwise, starting on the current type.
	/// </summary>
	public class RoomTypeFactoryButton : FactoryDetailWindowButton
	{
		protected override void OnSet()
		{
			if (Factory is RoomTypeFactory factory)
			{
				factory.UseAreaRoomTypes = Result is AreaType || (DataContext is ISceneNode<Vector3> node && node.IsArea());
				factory.OldValue = Result as RoomType;
			}
			base.OnSet();
		}
	}
}
