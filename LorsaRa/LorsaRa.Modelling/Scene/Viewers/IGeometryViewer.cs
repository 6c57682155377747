using LorsaRa.Modelling.Scene.Views;

namespace LorsaRa.Modelling.Scene.Viewers
{
	/// <summary>
	/// Makes the views of the geometries of the node views it takes, and draws them in the order
	/// of <see cref="SortOrder"/>.
	/// </summary>
	public interface IGeometryViewer<V>
		where V : struct
	{
		int SortOrder { get; }

		bool IsCompatible(ISceneNodeView<V> sceneNodeView);

		/// <summary>
		/// A view of the geometry of <paramref name="sceneNodeView"/>; null when it has nothing
		/// to show.
		/// </summary>
		IGeometryView<V> CreateGeometryView(ISceneNodeView<V> sceneNodeView);

		/// <summary>
		/// Brings <paramref name="geometryView"/> up to date; false when it has to be made again.
		/// </summary>
		bool UpdateGeometryView(IGeometryView<V> geometryView, ISceneNodeView<V> sceneNodeView);
	}
}
