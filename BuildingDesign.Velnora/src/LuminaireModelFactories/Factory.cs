using System.Collections.Generic;
using System.Windows.Controls;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using BuildingDesign.Project;

namespace BuildingDesign.Velnora.LuminaireModelFactories
{
	/// <summary>
	/// Makes the 3D model of a luminaire: its body and its luminous surfaces.
	/// </summary>
	public interface ILuminaireModelFactory
	{
		string Id { get; }

		string Name { get; }

		IList<IProperty> DimensionProperties { get; }

		bool ShouldRegenerate(string propertyName);

		void SetLuminaireDimensions(Luminaire luminaire);

		ISceneNode<Vector3> CreateLuminaireNode(ISceneNodeLayer layer, Luminaire luminaire);
	}

	/// <summary>
	/// Base of the luminaire model factories: the node of a luminaire holds the body nodes and the
	/// luminous nodes its factory makes, and carries the luminaire as its tag.
	/// </summary>
	public abstract class Factory : ItemWithName, ILuminaireModelFactory
	{
		private List<IProperty> _dimensionProperties;

		protected Factory(string id, string name)
		{
			Id = id;
			Name = name;
		}

		public string Id { get; }

		/// <summary>
		/// The dimensions a user sets for a luminaire of this model.
		/// </summary>
		public IList<IProperty> DimensionProperties
		{
			get
			{
				if (_dimensionProperties == null)
				{
					_dimensionProperties = new List<IProperty>();
					InitDimensionProperties(_dimensionProperties);
				}
				return _dimensionProperties;
			}
		}

		public abstract bool ShouldRegenerate(string propertyName);

		/// <summary>
		/// Marks the luminaire as made by this model; the models override it to fix the dimensions
		/// they do not use.
		/// </summary>
		public virtual void SetLuminaireDimensions(Luminaire luminaire)
		{
			luminaire.SetValueFast(Helper.LuminaireModelFactoryIdProperty, Id);
		}

		public ISceneNode<Vector3> CreateLuminaireNode(ISceneNodeLayer layer, Luminaire luminaire)
		{
			var nodes = new List<ISceneNode<Vector3>>();
			DoCreateLuminaireNode(layer, luminaire, nodes);
			var node = new GroupNode(nodes)
			{
				Tag = luminaire,
				Layer = layer,
				Name = luminaire.Name.CurrentOrDefault()
			};
			node.SetSemanticFast(Helper.LuminaireSemantic);
			return node;
		}

		protected virtual void InitDimensionProperties(List<IProperty> dimensionProperties)
		{
		}

		protected abstract void DoCreateLuminaireNode(ISceneNodeLayer layer, Luminaire luminaire, List<ISceneNode<Vector3>> nodes);

		/// <summary>
		/// A writable copy of <paramref name="property"/>, named, grouped and checked as given
		/// (null keeps the original).
		/// </summary>
		protected static IProperty CloneAndMakeWritable(IProperty property, string name, string group, ValidationRule validationRule)
		{
			var clone = property.CloneWithForcedMetadata();
			Metadata.IsReadOnly[clone.Metadata] = false;
			Metadata.IsReadOnlyValue[clone.Metadata] = false;
			if (name != null)
				Metadata.Name[clone.Metadata] = name;
			if (group != null)
				Metadata.Group[clone.Metadata] = group;
			if (validationRule != null)
				LorsaRa.Common.WPF.Metadata.ValidationRule[clone.Metadata] = validationRule;
			return clone;
		}

		/// <summary>
		/// A luminous surface of the luminaire: the radiosity takes its light from it.
		/// </summary>
		public static IGeometryNode<Vector3> CreateLuminescentNode(Luminaire luminaire, ISurface<Vector3> geometry, ISceneNodeLayer layer)
		{
			var node = new GeometryNode<ISurface<Vector3>>(geometry, Project.Helper.CreateLuminescentGeometryMaterial())
			{
				Tag = luminaire,
				Layer = layer
			};
			node.SetSemanticFast(Project.Helper.LuminescentGeometrySemantic);
			return node;
		}

		/// <summary>
		/// A part of the luminaire body, in the body colour of the luminaire.
		/// </summary>
		public static IGeometryNode<Vector3> CreateLuminaireBodyNode(Luminaire luminaire, IGeometry<Vector3> geometry, ISceneNodeLayer layer)
		{
			var color = luminaire.Value<IColor>(Helper.LuminaireBodyColorProperty) ?? new ColorSRGB(230, 230, 230);
			var node = new GeometryNode<IGeometry<Vector3>>(geometry, new SurfaceMaterial<Vector3>(SurfaceModes.Fill, new ColorBrush(color)))
			{
				Tag = luminaire,
				Layer = layer
			};
			node.SetSemanticFast(Helper.LuminaireGeometrySemantic);
			return node;
		}
	}
}
