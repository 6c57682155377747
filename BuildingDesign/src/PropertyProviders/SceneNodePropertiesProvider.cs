/*
 * Passes through the rows of any 3D scene node, but handles the transformation row separately.
 * That row is replaced by per-axis translation and rotation rows, by a reduced set for openings,
 * or dropped for generated or disabled nodes. Building and level nodes also get a CAD
 * drawing-offset row. A weak listener on AvailableProperties works with FireNeedDoPropertiesOf to
 * rebuild the rows when a dynamic-properties item changes its set of properties.
 */
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Project;
using BProp = BuildingDesign;
using Base = LorsaRa.Common.PropertyDefinitions.Property;
using static LorsaRa.Common.Metadata;

namespace BuildingDesign.PropertyProviders
{
	public class SceneNodePropertiesProvider : LorsaRa.Common.WPF.WeakEventAvailablePropertiesProvider
	{
		/// <summary>
		/// Only DynamicProperties items get a listener, and it is weak, so the item does not keep
		/// this provider alive.
		/// </summary>
		public override void RegisterWeakEvent(System.ComponentModel.INotifyPropertyChanged item)
		{
			if (item is DynamicProperties)
			{
				System.ComponentModel.PropertyChangedEventManager.AddListener(item as DynamicProperties, this, nameof(DynamicProperties.AvailableProperties));
			}
		}

		public override void UnRegisterWeakEvent(System.ComponentModel.INotifyPropertyChanged item)
		{
			if (item is DynamicProperties)
			{
				System.ComponentModel.PropertyChangedEventManager.RemoveListener(item as DynamicProperties, this, nameof(DynamicProperties.AvailableProperties));
			}
		}

		protected override bool DoIsValid(object item)
		{
			return item is ISceneNode<Vector3>;
		}

		protected override void DoPropertiesOf(object item, List<IProperty> properties)
		{
			// Collecting the base rows first lets the loop swap the transformation row while
			// keeping every other row in its original order.
			List<IProperty> tmpProperties = new List<IProperty>();
			base.DoPropertiesOf(item, tmpProperties);
			ISceneNode<Vector3> node = item as ISceneNode<Vector3>;
			bool isGeneratedNode = node.IsGenerated();
			var nodeModuleName = node.Semantic();
			foreach (IProperty tmpProperty in tmpProperties)
			{
				if (tmpProperty != SceneNode<Vector3>.TransformationProperty)
				{
					properties.Add(tmpProperty);
					continue;
				}
				else if (item is GridNodeOnSurfaceFactory)
				{
					properties.Add(tmpProperty);
					continue;
				}
				else if (isGeneratedNode)
				{
					continue; // Only these properties are not applicable to generated nodes
				}
				else if (IsEnabled.GetValue(tmpProperty.Metadata, item) == false)
				{
					continue;
				}
				else if (nodeModuleName == "Opening")
				{
					// Openings get translations at indices 0 and 1 (labelled X and Z) and one
					// rotation, relabelled "Rotation".
					properties.Add(TransformationOffsetProperty.InstanceX1_X);
					properties.Add(TransformationOffsetProperty.InstanceX2_Z);
					IProperty rotationProperty = TransformationRotationProperty.InstanceX3_Y.CloneWithForcedMetadata();
					Name.SetValue(rotationProperty.Metadata, new ResourceValue<string>("Rotation"));
					properties.Add(rotationProperty);
				}
				else
				{
					properties.Add(TransformationOffsetProperty.InstanceX1_X);
					properties.Add(TransformationOffsetProperty.InstanceX3_Y);
					properties.Add(TransformationOffsetProperty.InstanceX2_Z);
					properties.Add(BProp::Helper.CADPositionProperty);
					properties.Add(TransformationRotationProperty.InstanceX1_X);
					properties.Add(TransformationRotationProperty.InstanceX2_Z);
					properties.Add(TransformationRotationProperty.InstanceX3_Y);
					properties.Add(BProp::Helper.CADRotationProperty);
				}
				// This is reached only for the transformation row of a node that is not generated
				// and is enabled, so the drawing offset is added once per such row.
				if (nodeModuleName == "Building" || nodeModuleName == "Level")
				{
					properties.Add(BProp::Helper.CADDrawingOffsetProperty.Property);
				}
			}
		}

		/// <summary>
		/// Triggers a rebuild only when a DynamicProperties sender reports a change of exactly
		/// AvailableProperties.
		/// </summary>
		protected override bool FireNeedDoPropertiesOf(object sender, System.EventArgs e)
		{
			return sender is LorsaRa.Common.Collections.DynamicProperties && e.SinglePropertyName() == nameof(LorsaRa.Common.Collections.DynamicProperties.AvailableProperties);
		}
	}
}
