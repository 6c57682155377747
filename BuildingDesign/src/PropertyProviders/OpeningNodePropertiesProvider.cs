/*
 * Supplies the property rows shown for opening geometry nodes, building on the generic
 * geometry-node provider. The constructor builds the shape-specific row sets (rectangle, ellipse,
 * polygon) and a glass-area row once. AddGeometryProperties then picks one set by the shape of the
 * extrusion base, and falls back to the base provider for any other geometry. Subscribing to a
 * node's PropertyChanged lets a change of the lining-angles configuration rebuild the rows,
 * because that value decides whether the lining-direction row appears. SetNumberFormat pushes one
 * format onto all these prebuilt rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using static LorsaRa.Common.Metadata;

namespace BuildingDesign.PropertyProviders
{
	public class OpeningNodePropertiesProvider : GeometryNodePropertiesProvider, IRegisterWeakEventProvider
	{
		private GlassMeshAreaProperty _glassMeshAreaProperty;
		private IProperty[] _rectangleWindowProperties;
		private IProperty[] _ellipseWindowProperties;
		private IProperty[] _polygonWindowProperties;
		/// <summary>
		/// Renames the material row to the lining-material resource and then builds the row
		/// objects, which this instance reuses for every node it serves.
		/// </summary>
		public OpeningNodePropertiesProvider()
		{
			Name.SetValue(MaterialProperty.Metadata, new ResourceValue<string>(nameof(BuildingDesign.Properties.Resources.LiningMaterial)));
			InitWindowProperties();
		}

		#region IProviderWithNumberFormatSupport

		/// <summary>
		/// Formats the base rows first, then the glass-area and glass-to-parapet rows, then every
		/// prebuilt shape row.
		/// </summary>
		public override void SetNumberFormat(string numberFormat)
		{
			base.SetNumberFormat(numberFormat);
			NumberFormat[_glassMeshAreaProperty.Metadata] = numberFormat;
			NumberFormat[Opening.Helper.GlassToParapetDistanceProperty.Metadata] = numberFormat;

			// Returns early while any of the three arrays is still unset, since the constructor
			// fills them only after the base constructor has run.
			if (_rectangleWindowProperties == null || _ellipseWindowProperties == null || _polygonWindowProperties == null) { return; }
			foreach (IProperty property in _rectangleWindowProperties.Concat(_ellipseWindowProperties).Concat(_polygonWindowProperties))
			{
				NumberFormat[property.Metadata] = numberFormat;
			}
		}
		#endregion

		#region Interface: IRegisterWeakEventProvider

		/// <summary>
		/// Removing the handler before adding it means registering the same item twice does not
		/// make one change trigger two rebuilds.
		/// </summary>
		public void RegisterWeakEvent(System.ComponentModel.INotifyPropertyChanged item)
		{
			item.PropertyChanged -= OnItemPropertyChanged;
			item.PropertyChanged += OnItemPropertyChanged;
		}

		public void UnRegisterWeakEvent(System.ComponentModel.INotifyPropertyChanged item)
		{
			item.PropertyChanged -= OnItemPropertyChanged;
		}

		#endregion Interface: IRegisterWeakEventProvider

		/// <summary>
		/// The glass-area row is one shared instance, appended after everything the base provider
		/// lists.
		/// </summary>
		protected override void DoPropertiesOf(object item, List<IProperty> properties)
		{
			base.DoPropertiesOf(item, properties);
			properties.Add(_glassMeshAreaProperty);
		}

		/// <summary>
		/// Accepts only geometry nodes that are not generated and whose semantic is "Opening"; null
		/// and any other item are rejected.
		/// </summary>
		protected override bool DoIsValid(object item)
		{
			var geometryNode = item as IGeometryNode;
			return !TypeHelper.IsNull(geometryNode) && !geometryNode.IsGenerated() && geometryNode.Semantic() == "Opening";
		}

		protected override void AddGeometryProperties(IGeometryNode geometryNode, List<IProperty> properties)
		{
			properties.Add(Opening.Helper.LiningAnglesConfigurationProperty.Property);
			// The lining-direction row appears only when at least one lining angle is configured;
			// a null configuration, null angles or an empty array takes it out of the list
			// instead.
			LiningInclination liningInclination = geometryNode.Value(Opening.Helper.LiningAnglesConfigurationProperty);
			if (liningInclination?.Angles != null && liningInclination.Angles.Length > 0)
			{
				properties.Add(Opening.Helper.LiningDirectionProperty.Property);
			}
			else
			{
				properties.Remove(Opening.Helper.LiningDirectionProperty.Property);
			}
			properties.Add(Opening.Helper.OpeningFrameProperty.Property);
			// Only extruded geometry gets the custom rows, chosen by the base shape; any other
			// base shape and all non-extruded geometry get the base provider's geometry rows.
			if (geometryNode.Geometry is IHaveAvailableProperties geometry && geometry is ExtrudedGeometryVector)
			{
				IExtrudable extrudable = (geometry as ExtrudedGeometryVector).Base;
				if (extrudable is Rectangle)
				{
					properties.AddRange(_rectangleWindowProperties);		// width, height, thickness
				}
				else if (extrudable is Ellipse)
				{
					properties.AddRange(_ellipseWindowProperties);		// width, height, thickness
				}
				else if (extrudable is Polygon)
				{
					properties.AddRange(_polygonWindowProperties);		// points, thickness
				}
				else
				{
					base.AddGeometryProperties(geometryNode, properties);
				}
			}
			else
			{
				base.AddGeometryProperties(geometryNode, properties);
			}
		}

		/// <summary>
		/// The frame-material row follows the base material rows.
		/// </summary>
		protected override void AddMaterialProperties(IGeometryNode geometryNode, List<IProperty> properties)
		{
			base.AddMaterialProperties(geometryNode, properties);
			properties.Add(Opening.Helper.OpeningFrameMaterialProperty.Property);
		}

		/// <summary>
		/// Each row is a sub-property path under the node's geometry. Thickness is the extrusion
		/// height, width and height come from the half-size of the extrusion base, and polygon
		/// points come from the base's point list. The rectangle and ellipse sets are built the
		/// same way and share the same thickness row.
		/// </summary>
		private void InitWindowProperties()
		{
			_glassMeshAreaProperty = new GlassMeshAreaProperty();
			SubProperty thicknessProperty = GeometryProperty.SubProperty(ExtrudedGeometryVector.HeightProperty.CloneWithForcedMetadata());
			Name[thicknessProperty.Metadata] = BuildingDesign.Properties.Resources.LiningThickness;
			SubProperty heightProperty = GeometryProperty.SubProperty(ExtrudedGeometryVector.HeightProperty.CloneWithForcedMetadata());
			Name[heightProperty.Metadata] = BuildingDesign.Properties.Resources.LiningThickness;
			SubProperty extrusionBaseProperty = GeometryProperty.SubProperty(ExtrudedGeometry.BaseProperty.CloneWithForcedMetadata());
			_rectangleWindowProperties = new IProperty[] { extrusionBaseProperty.SubProperty(new HalfSize2WidthProperty()), extrusionBaseProperty.SubProperty(new HalfSize2HeightProperty()), thicknessProperty };
			_ellipseWindowProperties = new IProperty[] { extrusionBaseProperty.SubProperty(new HalfSize2WidthProperty()), extrusionBaseProperty.SubProperty(new HalfSize2HeightProperty()), thicknessProperty };
			SubProperty polygonPointsProperty = GeometryProperty.SubProperty(ExtrudedGeometry.BaseProperty.SubProperty(PolylineBase<Vector3>.PointsProperty).CloneWithForcedMetadata());
			_polygonWindowProperties = new IProperty[] { polygonPointsProperty, heightProperty };

			// Places every shape row under the Geometry group.
			foreach (IProperty property in _rectangleWindowProperties.Concat(_ellipseWindowProperties).Concat(_polygonWindowProperties))
			{
				Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
			}

			// Giving both sets one row group keeps width, height and thickness together on one
			// row.
			_rectangleWindowProperties.SetRowGroup("OpeningGeometry");
			_ellipseWindowProperties.SetRowGroup("OpeningGeometry");
		}

		/// <summary>
		/// Only a change of the lining-angles configuration requests a rebuild of the row list.
		/// Other properties, and events that are not the dynamic-properties event type, are
		/// ignored.
		/// </summary>
		private void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (((e as LorsaRa.Common.Collections.DynamicProperties.PropertyChangedEventArgs)?.Property) == Opening.Helper.LiningAnglesConfigurationProperty)
			{
				OnNeedDoPropertiesOf();
			}
		}
	}
}
