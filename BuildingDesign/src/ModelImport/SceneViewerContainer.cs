/*
 * Declares project-wide global usings and aliases, then a WPF control that lays each render window
 * of its SceneViewerHost into a UniformGrid found in its template, captioned with its view name.
 * OnApplyTemplate finds the grid and replays the windows the host already holds through
 * OnRenderWindowAdded, which wraps each host control and a caption in a DockPanel.
 * OnRenderWindowRemoved drops the matching panel. Both handlers use _grid directly, so the
 * template must be applied before windows arrive.
 */
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Controls.Primitives;

global using LorsaRa.Modelling;
global using LorsaRa.Modelling.Dimensions;
global using LorsaRa.Modelling.Scene;
global using LorsaRa.Modelling.Scene.D3;
global using LorsaRa.Modelling.Scene.Nodes.D3;

global using LorsaRa.Math;
global using LorsaRa.Math.LinearAlgebra;
global using LorsaRa.Math.LinearAlgebra.Geometry;

global using LorsaRa.Common;
global using LorsaRa.Common.Colors;
global using LorsaRa.Common.Events;
global using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
global using SI = LorsaRa.Common.Qualities.SI;

global using LorsaRa.Modelling.Sharpdx;

global using BDSceneNodeD2 = LorsaRa.Modelling.Scene.Nodes.D2;
global using BDSceneNodeD3 = LorsaRa.Modelling.Scene.Nodes.D3;

global using BVSharpDXD2 = LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D2;
global using BVSharpDXD3 = LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;

global using W2D = LorsaRa.Math.LinearAlgebra.Vector2;
global using W3D = LorsaRa.Math.LinearAlgebra.Vector3;
global using VD2 = LorsaRa.Math.LinearAlgebra.Vector2;
global using VD3 = LorsaRa.Math.LinearAlgebra.Vector3;
global using VD4 = LorsaRa.Math.LinearAlgebra.Vector4;
global using LorsaRa.Math;
global using LorsaRa.Common;

global using LorsaRa.UI.WPF;

using System;
using System.Windows.Media;
using LorsaRa.Modelling.WPF.Scene;

namespace BuildingDesign.ModelImport;
public class SceneViewerContainer : RenderWindowContainerBase<Vector3>
{
	/// <summary>
	/// Taken from the applied template; null until OnApplyTemplate runs.
	/// </summary>
	private UniformGrid _grid;

	static SceneViewerContainer()
	{
		// Points the default style key at this type so WPF looks up a style written for
		// SceneViewerContainer instead of the base class.
		DefaultStyleKeyProperty.OverrideMetadata(typeof(SceneViewerContainer), new FrameworkPropertyMetadata(typeof(SceneViewerContainer)));
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		_grid = this.FindChild<UniformGrid>();
		// Replaying lets windows created before the template was applied still appear in the grid.
		if (SceneViewerHost is not null && !(LorsaRa.Common.Collections.Helper.IsNullOrEmpty(SceneViewerHost.RenderWindows)))
		{
			foreach (var renderWindow in SceneViewerHost.RenderWindows)
			{
				OnRenderWindowAdded(this, new ValueEventArgs<RenderWindow<Vector3>>(renderWindow));
			}
		}
	}

	/// <summary>
	/// Does nothing, so the base handling of this event does not run.
	/// </summary>
	protected override void OnInvalidateMeasure(object sender, EventArgs e)
	{
	}
	// add the control view to the grid view control
	protected override void OnRenderWindowAdded(object sender, ValueEventArgs<RenderWindow<Vector3>> e)
	{
		var newRenderWindow = e.Value;

		int rowColumns = _grid.Children.Count > 2 ? 1 : 0;
		int rowRows = _grid.Children.Count % 2;
		// tag the new render window with its corresponding view
		string viewText = null;
		// Captions follow the camera order SceneViewer assigns: Front, Left, Bottom; a fourth or
		// later window gets no caption text.
		if (_grid.Children.Count == 0)
			viewText = LorsaRa.Modelling.Properties.Resources.CameraView_Front;
		else if (_grid.Children.Count == 1)
			viewText = LorsaRa.Modelling.Properties.Resources.CameraView_Left;
		else if (_grid.Children.Count == 2)
			viewText = LorsaRa.Modelling.Properties.Resources.CameraView_Bottom;

		var textBlock = new TextBlock
		{
			Text = viewText,
			Foreground = Brushes.Gray,
			Margin = new Thickness(0, 5, 0, 5),
			HorizontalAlignment = HorizontalAlignment.Center
		};

		// unparent
		if ((newRenderWindow.Host as FrameworkElement).Parent is DockPanel)
		{
			((newRenderWindow.Host as FrameworkElement).Parent as DockPanel).Children.Remove(newRenderWindow.Host as FrameworkElement);
		}

		// A WPF element can have only one parent, so the host is first taken out of any DockPanel
		// from an earlier call, as happens when OnApplyTemplate replays windows into a new grid.
		var dockPanel = new DockPanel();
		DockPanel.SetDock(textBlock, Dock.Top);
		DockPanel.SetDock(newRenderWindow.Host as FrameworkElement, Dock.Bottom);
		dockPanel.Children.Add(textBlock);
		dockPanel.Children.Add(newRenderWindow.Host as FrameworkElement);
		Grid.SetRow(dockPanel, rowColumns);
		Grid.SetColumn(dockPanel, rowRows);

		_grid.Children.Add(dockPanel);
	}
	// remove the control view that corresponds to the renderWindow just removed from our host
	protected override void OnRenderWindowRemoved(object sender, ValueEventArgs<RenderWindow<Vector3>> e)
	{
		var removedWindow = e.Value;
		// Only the first panel holding the host is removed; if none holds it, nothing changes.
		for (int i = 0; i < _grid.Children.Count; i++)
		{
			if (_grid.Children[i] is DockPanel dockPanel &&
				dockPanel.Children.Contains(removedWindow.Host as UIElement))
			{
				_grid.Children.RemoveAt(i);
				break;
			}
		}
	}
	/// <summary>
	/// Does nothing, so the base reaction to a view mode change does not run.
	/// </summary>
	protected override void OnHostContentViewModeChanged(ContentViewMode contentViewMode)
	{
	}
}
