/*
 * Supplies the geometry rows for rooms. The constructor creates a Geometry property for exploded
 * solid nodes, and from it builds fixed row sets for rectangle-based and polygon-based extrusions.
 * DoPropertiesOf chooses between these sets by the shape of the room's extrusion base. Any other
 * geometry is shown as the full group of its own available properties. SetNumberFormat formats the
 * prebuilt rows only.
 */
using BuildingDesign.Room;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using SNode = LorsaRa.Modelling.Scene.Nodes.D3;
using static LorsaRa.Common.Metadata;

namespace BuildingDesign.PropertyProviders
{
	public class RoomNodePropertiesProvider : PropertyProvider, IProviderWithNumberFormatSupport
	{
		IProperty _geometryProperty;
		IProperty[] _rectangleProperties;
		IProperty[] _polygonWindowProperties;


		/// <summary>
		/// The Geometry property must exist before InitGeometryProperties runs, because every
		/// prebuilt row is a sub-property of it.
		/// </summary>
		public RoomNodePropertiesProvider()
		{
			_geometryProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ExplodedSolidNode>(nameof(ExplodedSolidNode.Geometry), false, true, new ResourceValue<string>(nameof(LorsaRa.Math.Properties.Resources.Geometry)));
			InitGeometryProperties();
		}

		#region IProviderWithNumberFormatSupport

		public void SetNumberFormat(string numberFormat)
		{
			// Returns early while either array is unset; the fallback group rows are never
			// formatted here.
			if (_rectangleProperties == null || _polygonWindowProperties == null) { return; }
			foreach (IProperty property in _rectangleProperties.Concat(_polygonWindowProperties))
			{
				NumberFormat[property.Metadata] = numberFormat;
			}
		}

		#endregion IProviderWithNumberFormatSupport

		protected override bool DoIsValid(object item)
		{
			return item is Room.Room;
		}

		protected override void DoPropertiesOf(object item, List<IProperty> properties)
		{
			Room.Room room = item as Room.Room;
			AddGeometryProperties(room, room.Geometry, properties);
		}

		protected IProperty GeometryProperty { get { return _geometryProperty; } }

		/// <summary>
		/// The node argument is not used; only the geometry decides the rows. A rectangle base
		/// gives length, width and height, and a polygon base gives points and height.
		/// </summary>
		protected void AddGeometryProperties(ISceneNode<Vector3> node, ExtrudedGeometryVector geometry, List<IProperty> properties)
		{
			// Both the cast and ?. produce null for a null geometry, so that case also reaches the
			// fallback below.
			IExtrudable extrudable = (geometry as LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometry)?.Base;
			// Geometry that is not an extrusion, or has no base, shows the full geometry group.
			if (extrudable == null)
			{
				properties.AddRange(LorsaRa.Common.PropertyDefinitions.Helper.SubPropertiesToGroup(GeometryProperty, (IHaveAvailableProperties)geometry));
				return;
			}
			if (extrudable is Rectangle)
			{
				properties.AddRange(_rectangleProperties);		// length, width, height
			}
			else if (extrudable is Polygon)
			{
				properties.AddRange(_polygonWindowProperties);		// points, height
			}
			else
			{
				properties.AddRange(LorsaRa.Common.PropertyDefinitions.Helper.SubPropertiesToGroup(GeometryProperty, (IHaveAvailableProperties)geometry));
			}
		}

		/// <summary>
		/// The half-size width and height of the base are relabelled Length and Width and share one
		/// row group with the extrusion height. The polygon set pairs the base's point list with
		/// its own height row.
		/// </summary>
		private void InitGeometryProperties()
		{
			SubProperty extrusionBaseProperty = GeometryProperty.SubProperty(ExtrudedGeometry.BaseProperty.CloneWithForcedMetadata());
			_rectangleProperties = new IProperty[] {
				extrusionBaseProperty.SubProperty(new HalfSize2WidthProperty()),
				extrusionBaseProperty.SubProperty(new HalfSize2HeightProperty()),
				GeometryProperty.SubProperty(ExtrudedGeometryVector.HeightProperty.CloneWithForcedMetadata())
			};
			_rectangleProperties.SetRowGroup("Geometry");
			Name.SetValue(_rectangleProperties[0].Metadata, new ResourceValue<string>("Length"));
			Name.SetValue(_rectangleProperties[1].Metadata, new ResourceValue<string>("Width"));

			SubProperty polygonPointsProperty = GeometryProperty.SubProperty(ExtrudedGeometry.BaseProperty.SubProperty(PolylineBase<Vector3>.PointsProperty).CloneWithForcedMetadata());

			_polygonWindowProperties = new IProperty[] { polygonPointsProperty, GeometryProperty.SubProperty(ExtrudedGeometryVector.HeightProperty.CloneWithForcedMetadata()) };

			// Places every prebuilt row under the Geometry group.
			foreach (IProperty property in _rectangleProperties.Concat(_polygonWindowProperties))
			{
				Group[property.Metadata] = LorsaRa.Math.Properties.Resources.Geometry;
			}
		}
	}
}
