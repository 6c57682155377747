/*
 * Supplies properties for geometry nodes whose project semantic is Floor, Wall or Ceiling. It
 * suppresses the base geometry properties and offers the shared material property only when the
 * node has a material.
 */
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using static BuildingDesign.Project.Helper;

namespace BuildingDesign.PropertyProviders
{
	public class WallNodePropertiesProvider: GeometryNodePropertiesProvider
	{
		protected override bool DoIsValid(object item)
		{
			if (TypeHelper.IsNull(item as IGeometryNode)) return false;

			string semantic=Project.Helper.Semantic(item as IGeometryNode);

			return semantic=="Floor" ||
			       semantic=="Wall" ||
			       semantic=="Ceiling";
		}
		#region Overrides of GeometryNodePropertiesProvider

		/// <summary>
		/// Left empty so these surfaces show no geometry properties.
		/// </summary>
		protected override void AddGeometryProperties(IGeometryNode geometryNode, List<IProperty> properties)
		{
		}

		protected override void AddMaterialProperties(IGeometryNode geometryNode, List<IProperty> properties)
		{
			// Nodes without a material get no material entry at all.
			if (geometryNode.Material!=null) properties.Add(MaterialProperty);
		}

		#endregion
	}
}
