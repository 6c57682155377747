/*
 * Ties a geometry and a material to a scene node, and takes from the geometry the node's
 * intersection object, bounding boxes and default name. The geometry is read through its
 * IGeometry<V> view. A G that is not an IGeometry<V> gives null there, so it adds nothing to boxes
 * or intersections. The intersectable is cached along with the global transformation it was built
 * for, and it is dropped when the geometry is replaced or reports a change. Cloning and reading
 * re-register change notifications for the geometry and material the node then holds.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Materials;

namespace LorsaRa.Modelling.Scene.Nodes
{
	/// <summary>
	/// A scene node that shows a geometry with a material.
	/// </summary>
	public interface IGeometryNode<V> : ISceneNode<V>
	{
		IGeometry<V> Geometry { get; set; }

		IMaterial<V> Material { get; set; }

		/// <summary>
		/// The geometry in the space of the root, for intersection tests; kept while the geometry
		/// and the node's place stay the same.
		/// </summary>
		IIntersectable<V> Intersectable { get; }

		/// <summary>
		/// A new intersectable of the geometry in the space of the root.
		/// </summary>
		IIntersectable<V> CreateIntersectable();
	}

	/// <summary>
	/// A scene node that shows a geometry of type <typeparamref name="G"/> with a material.
	/// </summary>
	public class GeometryNode<G, V> : SceneNode<V>, IGeometryNode<V>
		where G : class
		where V : struct
	{
		public static readonly IProperty GeometryProperty;
		public static readonly IProperty MaterialProperty;

		G _geometry;
		IMaterial<V> _material;
		IIntersectable<V> _intersectable;
		ITransformation<V, double> _intersectableTransformation;

		/// <summary>
		/// A static constructor runs once for each closed type, so every G and V combination builds
		/// its own property definitions.
		/// </summary>
		static GeometryNode()
		{
			GeometryProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GeometryNode<G, V>>(nameof(Geometry), true, false, new ResourceValue<string>("Geometry"));
			MaterialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GeometryNode<G, V>>(nameof(Material), true, false, new ResourceValue<string>("Material"));
		}

		public GeometryNode()
		{
		}

		public GeometryNode(G geometry)
			: this(geometry, null)
		{
		}

		public GeometryNode(G geometry, IMaterial<V> material)
		{
			_geometry = geometry;
			_material = material;
			// Registers the node for changes of the geometry and material. OnSubChanged below
			// tells them apart by sender.
			RegisterSubChange(true, _geometry, nameof(Geometry));
			RegisterSubChange(true, _material, nameof(Material));
		}

		public G Geometry
		{
			get => _geometry;
			// Replacing the geometry clears the cache, so the next read of Intersectable rebuilds
			// it. The reference test counts an equal but distinct instance as a change.
			set => SetValue(nameof(Geometry), !ReferenceEquals(value, _geometry), value, _geometry, v =>
			{
				_geometry = v;
				_intersectable = null;
			}, true);
		}

		IGeometry<V> IGeometryNode<V>.Geometry
		{
			get => _geometry as IGeometry<V>;
			// The cast throws InvalidCastException for a geometry that is not a G; null passes
			// through.
			set => Geometry = (G)value;
		}

		IGeometry<V> SpaceGeometry => _geometry as IGeometry<V>;

		public IMaterial<V> Material
		{
			get => _material;
			// The material is left out of the cache, since the intersectable depends only on the
			// geometry and the transformation.
			set => SetValue(nameof(Material), !ReferenceEquals(value, _material), value, ref _material, true);
		}

		public override string DefaultName => SpaceGeometry?.Name ?? base.DefaultName;

		public override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				foreach (var property in base.AvailableProperties)
				{
					yield return property;
				}
				yield return GeometryProperty;
				yield return MaterialProperty;
			}
		}

		#region Intersections

		public IIntersectable<V> Intersectable
		{
			get
			{
				var transformation = GlobalTransformation;
				// GlobalTransformation is composed anew on each read, so it is compared with
				// Equals rather than by reference. At an untransformed root both values are null,
				// and object.Equals(null, null) keeps the cache. With no IGeometry<V>, the cache
				// stays null and each read tries again.
				if (_intersectable == null || !Equals(transformation, _intersectableTransformation))
				{
					_intersectable = CreateIntersectable(transformation);
					_intersectableTransformation = transformation;
				}
				return _intersectable;
			}
		}

		/// <summary>
		/// Builds a fresh intersectable each time and leaves the cached one alone.
		/// </summary>
		public IIntersectable<V> CreateIntersectable()
		{
			return CreateIntersectable(GlobalTransformation);
		}

		IIntersectable<V> CreateIntersectable(ITransformation<V, double> transformation)
		{
			return SpaceGeometry?.CreateIntersectable(transformation);
		}

		protected override void OnSubChanged(object sender, EventArgs e, object data)
		{
			// Only the geometry's own changes invalidate the cache; material and layer changes
			// pass on to the base.
			if (ReferenceEquals(sender, _geometry))
			{
				_intersectable = null;
			}
			base.OnSubChanged(sender, e, data);
		}

		#endregion

		#region Bounding boxes

		public override void GrowBoundingBoxByThisNode(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation)
		{
			var geometry = SpaceGeometry;
			if (geometry == null)
			{
				return;
			}
			bool begun = Spaces.BeginGrow(ref minCorner, ref maxCorner);
			geometry.GrowBoundingBox(ref minCorner, ref maxCorner, transformation);
			Spaces.EndGrow(ref minCorner, ref maxCorner, begun);
		}

		public override OrientedBoundingBox<V> CreateOrientedBoundingBoxOfThisNode(ITransformation<V, double> transformation)
		{
			// Uses the geometry's own oriented box instead of the base's box around the content;
			// null without a geometry.
			return SpaceGeometry?.CreateOrientedBoundingBox(transformation);
		}

		#endregion

		#region Clone and serialization

		protected override object DoClone(object context)
		{
			var clone = (GeometryNode<G, V>)base.DoClone(context);
			var cloningContext = context as SceneNodeCloningContext;
			// Without a SceneNodeCloningContext both items are cloned; with one, its flags choose
			// between cloning and sharing.
			clone._geometry = cloningContext == null || cloningContext.CloneGeometries ? _geometry.CloneOrDefault() : _geometry;
			clone._material = cloningContext == null || cloningContext.CloneMaterials ? _material.CloneOrDefault() : _material;
			// The cached intersectable belongs to the source's geometry and place, so the clone
			// starts without one.
			clone._intersectable = null;
			clone._intersectableTransformation = null;
			clone.RegisterSubChange(true, clone._geometry, nameof(Geometry));
			clone.RegisterSubChange(true, clone._material, nameof(Material));
			return clone;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(_geometry, nameof(Geometry), SerializationType.Child);
			data.Add(_material, nameof(Material));
		}

		public new class Activator : SceneNode<V>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GeometryNode<G, V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var node = (GeometryNode<G, V>)item;
				// The old items are unregistered before the new ones are read and registered, so
				// the node stops hearing items it no longer holds. The fields are set directly,
				// bypassing SetValue and its change notifications.
				node.RegisterSubChange(false, node._geometry, nameof(Geometry));
				node.RegisterSubChange(false, node._material, nameof(Material));
				node._geometry = data.GetPropertyValue<G>(nameof(Geometry));
				node._material = data.GetPropertyValue<IMaterial<V>>(nameof(Material));
				node.RegisterSubChange(true, node._geometry, nameof(Geometry));
				node.RegisterSubChange(true, node._material, nameof(Material));
			}
		}

		#endregion
	}
}
