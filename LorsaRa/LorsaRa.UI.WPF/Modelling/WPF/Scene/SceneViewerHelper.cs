using System.Windows;
using System.Windows.Controls;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.WPF.Scene
{
	/// <summary>
	/// What a scene viewer has in the WPF window that shows it.
	/// </summary>
	public static class SceneViewerHelper
	{
		extension<V>(ISceneViewer<V> sceneViewer)
			where V : struct
		{
			/// <summary>
			/// The context menu opened over the surface of the viewer: the nearest one set on the
			/// surface or on an element around it; null when there is none.
			/// </summary>
			public ContextMenu ContextMenu
			{
				get
				{
					for (DependencyObject d = sceneViewer.RenderWindowHost as DependencyObject; d != null; d = LorsaRa.UI.WPF.Helper.GetParent(d))
					{
						if (d is FrameworkElement element && element.ContextMenu != null)
						{
							return element.ContextMenu;
						}
					}
					return null;
				}
			}
		}
	}
}
