using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BuildingDesign.Project;
using LorsaRa.Common.Collections;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common;

namespace BuildingDesign.Report;

/// <summary>
/// A <see cref="ReportSceneViewerHostBase"/> derived implementation for
/// the <see cref="RoomViewerContainer"/>.
/// </summary>
public class RoomViewerHost : ReportSceneViewerHostBase
	{
	/// <inheritdoc/>
	public virtual bool VisibleNodePredicate(ISceneNode<Vector3> sceneNode)
		{
		string semantic = BuildingDesign.Project.Helper.Semantic(sceneNode);
		// Nodes with no semantic, and rooms, are always shown, whatever the layer filter says.
		if (String.IsNullOrEmpty(semantic) || semantic == "Room")
			return true;

		var visibleLayers = this.Item?.Value<IList<ISceneNodeLayer>>(Helper.VisibleLayersProperty);
		// An empty or missing layer list means no filtering.
		if (visibleLayers.IsNullOrEmpty())
			return true;

		// See if any parent has a layer assigned
		var layer = sceneNode.Layer;
		// The layer is inherited from the nearest ancestor that has one; a node with no layer in
		// its chain stays visible.
		while (layer is null)
			{
			sceneNode = sceneNode.Parent;
			if (sceneNode == null)
				break;

			layer = sceneNode.Layer;
			}

		if (layer is null)
			return true;

		// See if the layer is currently visible
		return visibleLayers.Any(l => l.Id == layer.Id && l.IsVisible);
		}
	}
