/*
 * Scene view that draws glare rating arrows for an evaluated points group in one of two modes:
 * values at or below the desired value, or values above it. UpdateViews builds the material and
 * the geometry only when they are null. Node property changes that affect the arrows clear just
 * the geometry, so the next UpdateViews rebuilds it while the material stays as first created.
 */
using System.Collections.Generic;
using System.ComponentModel;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Scene.Views;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.Viewers;
using System;
using LorsaRa;
using BuildingDesign.EvaluatedPoints;

namespace BuildingDesign.Velnora.Views
{
	public class UGRView : GeometryNodeView<Vector3>
	{
		private UGRViewer.DisplayedValues _displayedValues;

		public override bool IsEnabled
		{
			// The arrows are drawn only when the base view is enabled, the group has an observed
			// value, and that value's material switches on arrows for this view's mode.
			get
			{
				if (base.IsEnabled)
				{
					IEvaluatedPointValue observedValue = (base.SceneNode as IEvaluatedPointsGroup).ObservedValue;
					if (observedValue == null)
					{
						return false;
					}
					if (_displayedValues == UGRViewer.DisplayedValues.Less && Helper.ViewLessUGRArrows(observedValue.Material))
					{
						return true;
					}
					if (_displayedValues == UGRViewer.DisplayedValues.Greater && Helper.ViewGreaterUGRArrows(observedValue.Material))
					{
						return true;
					}
				}
				return false;
			}
		}

		public UGRView(IEvaluatedPointsGroup group, UGRViewer.DisplayedValues displayedValues, ISceneNodeViewer<Vector3> viewer, ISceneViewer<Vector3> sceneViewer)
			: base((ISceneNode<Vector3>)(object)group, (IGeometry<Vector3>)null, (IMaterial<Vector3>)null, viewer, sceneViewer)
		{
			_displayedValues = displayedValues;
		}

		public override void UpdateViews()
		{
			if (base.Material == null)
			{
				base.Material = GetMaterial();
			}
			if (base.Geometry == null)
			{
				base.Geometry = CreateGeometry();
			}
			base.UpdateViews();
		}

		protected override void OnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnSceneNodePropertyChanged(sender, e);
			// All four groups of node properties end in the same rebuild of the arrows.
			if (e.PropertyName.Equals("ObservedValue.Material.ViewLessUGRArrows") || e.PropertyName.Equals("ObservedValue.Material.ViewGreaterUGRArrows"))
			{
				InvalidateGeometry();
			}
			else if (e.PropertyName.Equals("ObservedValue.DirectionCount") || e.PropertyName.Equals("ObservedValue.PlaneAngle") || e.PropertyName.Equals("ObservedValue.InitialAngle"))
			{
				InvalidateGeometry();
			}
			else if (e.PropertyName.StartsWith("Children"))
			{
				InvalidateGeometry();
			}
			else if (e.PropertyName.Equals("MinValue") || e.PropertyName.Equals("MaxValue") || e.PropertyName.Equals("DesiredValue"))
			{
				InvalidateGeometry();
			}
		}

		private void InvalidateGeometry()
		{
			base.Geometry = null;
			// A redraw is forced only while the view is enabled; otherwise the geometry waits for
			// the next UpdateViews.
			if (IsEnabled)
			{
				base.SceneViewer.ForceRedraw();
			}
		}

		private IMaterial<Vector3> GetMaterial()
		{
			IEvaluatedPointsGroup evaluatedPointsGroup = base.SceneNode as IEvaluatedPointsGroup;
			if (evaluatedPointsGroup.ObservedValue == null || evaluatedPointsGroup.ObservedValue.Material == null)
			{
				return null;
			}
			// Less mode takes the colour stored under InsufficientValueProperty, and every other
			// mode takes the one under SufficientValueColorProperty.
			if (_displayedValues == UGRViewer.DisplayedValues.Less)
			{
				return Project.Helper.CreateIsolineMaterial(LorsaRa.Common.ApplicationSettings.Instance.GetValue<LorsaRa.Common.Colors.IColor>(BuildingDesign.Helper.InsufficientValueProperty));
			}
			return Project.Helper.CreateIsolineMaterial(LorsaRa.Common.ApplicationSettings.Instance.GetValue<LorsaRa.Common.Colors.IColor>(BuildingDesign.Helper.SufficientValueColorProperty));
		}

		private IGeometry<Vector3> CreateGeometry()
		{
			IEvaluatedPointsGroup group = base.SceneNode as IEvaluatedPointsGroup;
			if (group.ObservedValue == null || group.ObservedValue.Material == null)
			{
				return null;
			}
			CurveMeshParameters<Vector3> curveMeshParameters = new CurveMeshParameters<Vector3>(new UniformParametricCurveMesher(1.0), new ChannelSetDeclaration<Vector3>(new IChannelDeclaration<Vector3>[1]
			{
				CommonChannels<Vector3>.Position
			}));
			PolylineMesh polylineMesh = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(curveMeshParameters);
			double units = 1.0;
			double maxValue = group.ObservedValue.GetMaxValue(group);
			double desiredValue = group.ObservedValue.GetDesiredValue(group);
			// A zero maximum would divide by zero in the arrow length, so no geometry is built.
			if (maxValue == 0)
			{
				return null;
			}
			// On a grid the arrow scale is a quarter of the smaller step: steps of 2.0 and 1.0
			// give 0.25. Other groups keep a scale of 1.0.
			if (group is GridEvaluatedPointsGroupInRoom)
			{
				GridEvaluatedPointsGroupInRoom evaluatedPointsGroup = group as GridEvaluatedPointsGroupInRoom;
				units = (double)((evaluatedPointsGroup.DepthStep < evaluatedPointsGroup.WidthStep) ? evaluatedPointsGroup.DepthStep : evaluatedPointsGroup.WidthStep);
				units /= 4.0;
			}
			foreach (EvaluatedPoint child in group.EvaluatedPoints)
			{
				if (!child.IsEnabled)
				{
					continue;
				}
				// The point's position is the origin mapped by its transformation, or the origin
				// itself when it has none.
				Vector3 source = Vector3.Zero;
				if (child.Transformation != null)
				{
					child.Transformation.TransformPoint(ref source);
				}
				polylineMesh.Points.Add(source);
				int index = polylineMesh.Points.Count - 1;
				GlareRatingValue glareRatingValue = ((DynamicProperties)(object)child).GetValue(group.ObservedValue.Property, true) as GlareRatingValue;
				// A single enabled point without a glare rating value drops the whole geometry.
				if (glareRatingValue == null)
				{
					return null;
				}
				foreach (KeyValuePair<Vector2, double> value in glareRatingValue.Values)
				{
					// Less mode skips values above the desired value and Greater mode skips values
					// at or below it, so a value equal to the desired value appears only in Less.
					if (_displayedValues != UGRViewer.DisplayedValues.Less || !(value.Value > desiredValue))
					{
						if (_displayedValues != UGRViewer.DisplayedValues.Greater || !(value.Value <= desiredValue))
						{
							Vector2 key = value.Key;
							double x = key.X1;
							Vector2 vector = value.Key;
							double x2 = vector.X2;
							// The key's first component acts as a horizontal angle, and the second
							// sets the vertical component through its tangent. For the key (0, 0)
							// the direction is (1, 0, 0).
							Vector3 target = new Vector3(Math.Cos(x), Math.Tan(x2), 0.0 - Math.Sin(x));
							target.Normalize();
							// The length runs from 30% to 100% of units as the value rises to the
							// maximum: units 0.25, value 14 and maximum 28 give 0.25 × 0.65 =
							// 0.1625.
							target *= units * (0.3 + 0.7 * value.Value / maxValue);
							polylineMesh.Points.Add(source + target);
							int index2 = polylineMesh.Points.Count - 1;
							// Each arrow is a separate segment from the point's shared source
							// index to its own tip.
							polylineMesh.Add(false, index, index2);
						}
					}
				}
			}
			return polylineMesh;
		}
	}
}
