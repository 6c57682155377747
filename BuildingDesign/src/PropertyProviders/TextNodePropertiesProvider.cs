/*
 * Shows just the material row for 3D text nodes; no other text-node property is listed.
 */
using LorsaRa.Common.PropertyDefinitions;
using System;
using System.Collections.Generic;

namespace BuildingDesign.PropertyProviders
{
	public class TextNodePropertiesProvider : PropertyProvider
	{
		protected override bool DoIsValid(object item)
		{
			return item is LorsaRa.Modelling.Scene.Nodes.D3.TextNode;
		}

		protected override void DoPropertiesOf(object item, List<IProperty> properties)
		{
			properties.Add(LorsaRa.Modelling.Scene.Nodes.TextNode<LorsaRa.Math.LinearAlgebra.Vector3>.MaterialProperty);
		}
	}
}
