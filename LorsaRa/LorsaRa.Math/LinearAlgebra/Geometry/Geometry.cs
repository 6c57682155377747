using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// A geometry in the vector space <typeparamref name="V"/>.
	/// </summary>
	public interface IGeometry<V> : IGeometry, IHaveBoundingRegion<V>, IIntersectableSource<V>, ITransformable<V>
	{
		/// <summary>
		/// Grows the box given by its corners to hold the geometry transformed by
		/// <paramref name="transformation"/> (after its own transformation).
		/// </summary>
		void GrowBoundingBox(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation);

		/// <summary>
		/// The box of the geometry in its own axes, placed by <paramref name="transformation"/>.
		/// </summary>
		OrientedBoundingBox<V> CreateOrientedBoundingBox(ITransformation<V, double> transformation);

		/// <summary>
		/// Adds the corners and edges the cursor snaps to.
		/// </summary>
		void AddSnapData(SnapData<V> snapData);
	}

	/// <summary>
	/// A geometry that can be edited in a scene (and tells when its mesh changes).
	/// </summary>
	public interface IModellingGeometry<V> : IGeometry<V>, IMeshable
	{
	}

	/// <summary>
	/// An object whose mesh may change.
	/// </summary>
	public interface IMeshable
	{
		event EventHandler MeshChanged;
	}

	/// <summary>
	/// An object that adds its mesh to a mesh, made with parameters <typeparamref name="P"/>.
	/// </summary>
	public interface IMeshable<P, V>
	{
		void Mesh(IMesh<V> mesh, P parameters);
	}

	/// <summary>
	/// A geometry with an area.
	/// </summary>
	public interface IArea
	{
		double Area { get; }
	}

	/// <summary>
	/// A surface: meshed into polygons or triangles, or (into a polyline mesh) into its outline.
	/// </summary>
	public interface ISurface<V> : IGeometry<V>, IMeshable<ISurfaceMeshParameters<V>, V>
	{
		bool IsValidSurface { get; }

		/// <summary>
		/// Turns the surface to face the other way.
		/// </summary>
		void Flip();
	}

	/// <summary>
	/// A curve.
	/// </summary>
	public interface ICurve<V> : IGeometry<V>, IMeshable<ICurveMeshParameters<V>, V>
	{
	}

	/// <summary>
	/// A straight line through <see cref="Start"/> along <see cref="Direction"/>.
	/// </summary>
	public interface ILine<V> : ICurve<V>
	{
		V Start { get; }

		V Direction { get; }
	}

	/// <summary>
	/// A geometry bounded by parts of type <typeparamref name="B"/> (the edges of a surface, the
	/// faces of a solid).
	/// </summary>
	public interface IGeometryWithBorder<B, V>
	{
		IEnumerable<B> Border { get; }
	}

	/// <summary>
	/// A geometry whose outline has corners.
	/// </summary>
	public interface IGeometryWithBorderCorners<V>
	{
		/// <summary>
		/// The corners of the outline in order, transformed.
		/// </summary>
		V[] BorderCorners { get; }
	}

	/// <summary>
	/// A geometry placed by a transformation of its own.
	/// </summary>
	public interface IGeometryWithTransformation<V>
	{
		ITransformation<V, double> Transformation { get; set; }

		ITransformation<V, double> InverseTransformation { get; }
	}

	/// <summary>
	/// Which parts of a surface geometry are shown and meshed.
	/// </summary>
	public enum GeometryWithBorderModes
	{
		/// <summary>The surface and its outline.</summary>
		Solid,
		/// <summary>The surface and its closed outline.</summary>
		Closed,
		/// <summary>The surface without outline.</summary>
		NoBorders,
		/// <summary>The outline only, as a curve.</summary>
		None,
		/// <summary>Neither.</summary>
		Nothing,
	}

	/// <summary>
	/// A surface with a <see cref="GeometryWithBorderModes"/>.
	/// </summary>
	public interface IGeometryWithBorderMode
	{
		GeometryWithBorderModes Mode { get; set; }
	}

	/// <summary>
	/// A solid sized by half its width, height and depth, such as a cuboid or an ellipsoid.
	/// </summary>
	public interface IGeometryWithHalfSize3
	{
		Size3 HalfSize { get; set; }
	}

	/// <summary>
	/// A closed curve with a length.
	/// </summary>
	public interface ICircumference
	{
		double Circumference { get; }
	}

	/// <summary>
	/// The points and edges of a geometry the cursor snaps to.
	/// </summary>
	public class SnapData<V>
	{
		public List<V> Corners { get; } = new List<V>();

		public List<PointTuple<V>> Edges { get; } = new List<PointTuple<V>>();

		public void Clear()
		{
			Corners.Clear();
			Edges.Clear();
		}
	}

	/// <summary>
	/// The bytes of the values a geometry is made of; equal bytes mean an equal geometry (used as a
	/// cache key of meshes).
	/// </summary>
	public class GeometryValueHash : IEquatable<GeometryValueHash>
	{
		public GeometryValueHash(Type geometryType)
		{
			GeometryType = geometryType;
		}

		public Type GeometryType { get; }

		public List<byte> ValueHashCodes { get; } = new List<byte>();

		public bool Equals(GeometryValueHash other)
		{
			return other != null && other.GeometryType == GeometryType && ValueHashCodes.SequenceEqual(other.ValueHashCodes);
		}

		public override bool Equals(object obj) => Equals(obj as GeometryValueHash);

		public override int GetHashCode()
		{
			var hash = new HashCode();
			hash.Add(GeometryType);
			foreach (byte b in ValueHashCodes)
			{
				hash.Add(b);
			}
			return hash.ToHashCode();
		}

		/// <summary>
		/// The hash of <paramref name="geometry"/>.
		/// </summary>
		public static GeometryValueHash Of(IGeometry geometry)
		{
			var hash = new GeometryValueHash(geometry.GetType());
			geometry.FillGeometryHashCode(hash);
			return hash;
		}
	}

	/// <summary>
	/// A key of cached meshes.
	/// </summary>
	public interface ICacheKey
	{
	}

	/// <summary>
	/// A key of cached meshes of the renderer.
	/// </summary>
	public interface IMeshCacheKey : ICacheKey
	{
	}

	/// <summary>
	/// The key of the mesh of a geometry: the values of the geometry, of the mesh parameters and the
	/// type of the mesh.
	/// </summary>
	public class GeometryValueHashCacheKey : ICacheKey, IEquatable<GeometryValueHashCacheKey>
	{
		readonly GeometryValueHash _geometryHash;
		readonly GeometryValueHash _parametersHash;
		readonly Type _meshType;

		public GeometryValueHashCacheKey(IGeometry geometry, GeometryValueHash parametersHash, Type meshType)
		{
			_geometryHash = GeometryValueHash.Of(geometry);
			_parametersHash = parametersHash;
			_meshType = meshType;
		}

		public bool Equals(GeometryValueHashCacheKey other)
		{
			return other != null && other._meshType == _meshType && _geometryHash.Equals(other._geometryHash) && Equals(_parametersHash, other._parametersHash);
		}

		public override bool Equals(object obj) => Equals(obj as GeometryValueHashCacheKey);

		public override int GetHashCode() => HashCode.Combine(_geometryHash, _parametersHash, _meshType);
	}

	/// <summary>
	/// Meshes kept by key, so that equal geometries are meshed once.
	/// </summary>
	public class MeshCache<T>
		where T : class
	{
		readonly Dictionary<ICacheKey, T> _meshes = new Dictionary<ICacheKey, T>();

		/// <summary>
		/// The mesh kept under <paramref name="key"/>; null when there is none.
		/// </summary>
		public T GetCachedMesh(ICacheKey key)
		{
			lock (_meshes)
			{
				return _meshes.TryGetValue(key, out T mesh) ? mesh : null;
			}
		}

		public void Add(ICacheKey key, T mesh)
		{
			lock (_meshes)
			{
				_meshes[key] = mesh;
			}
		}
	}

	/// <summary>
	/// The base of the geometries: notifies its changes, caches its bounding box, transforms and
	/// clones itself and is serialized with its own <see cref="Activator"/>.
	/// </summary>
	public abstract class Geometry<V> : NotifyPropertyChange, IModellingGeometry<V>, ISerializable, IHaveAvailableProperties
	{
		[NonSerialized]
		EventHandler _meshChanged;

		[NonSerialized]
		IBoundingBox<V> _boundingBox;

		public event EventHandler MeshChanged
		{
			add { _meshChanged += value; }
			remove { _meshChanged -= value; }
		}

		public abstract int Dimension { get; }

		public abstract string Name { get; }

		public abstract bool IsTransformable { get; }

		public virtual IEnumerable<IProperty> AvailableProperties => Enumerable.Empty<IProperty>();

		/// <summary>
		/// The axis aligned box of the geometry (its transformation applied); null for a geometry
		/// without points.
		/// </summary>
		public IBoundingBox<V> BoundingBox
		{
			get
			{
				if (_boundingBox == null)
				{
					var box = CreateBoundingBox();
					V min = box.MinCorner;
					V max = box.MaxCorner;
					GrowBoundingBox(ref min, ref max, null);
					box.MinCorner = min;
					box.MaxCorner = max;
					if (box.IsEmpty)
					{
						return null;
					}
					_boundingBox = box;
				}
				return _boundingBox;
			}
		}

		internal static BoundingBox<V> CreateBoundingBox()
		{
			return typeof(V) == typeof(Vector3) ? (BoundingBox<V>)(object)new D3.BoundingBox() : new BoundingBox<V>();
		}

		public abstract void GrowBoundingBox(ref V minCorner, ref V maxCorner, ITransformation<V, double> transformation);

		/// <summary>
		/// The bounding box placed by <paramref name="transformation"/>; geometries with a
		/// transformation of their own give the box in their own axes.
		/// </summary>
		public virtual OrientedBoundingBox<V> CreateOrientedBoundingBox(ITransformation<V, double> transformation)
		{
			IBoundingBox<V> box = BoundingBox;
			return box == null ? null : new OrientedBoundingBox<V>(box, transformation);
		}

		public abstract void AddSnapData(SnapData<V> snapData);

		public abstract IIntersectable<V> CreateIntersectable(ITransformation<V, double> transformation = null);

		public abstract bool Equals(IGeometry other, Tolerances tolerances);

		public bool Equals(IGeometry other)
		{
			return Equals(other, new Tolerances(1e-6));
		}

		public abstract void FillGeometryHashCode(GeometryValueHash hash);

		public abstract void Serialize(ISerializationData data);

		/// <summary>
		/// Drops the values computed from the geometry (the bounding box and what derived types
		/// cache).
		/// </summary>
		public virtual void InvalidateCachedValues()
		{
			_boundingBox = null;
		}

		/// <summary>
		/// Transforms the geometry and tells that its mesh changed.
		/// </summary>
		public void Transform(ITransformation<V, double> transformation)
		{
			if (transformation == null || transformation.IsIdentity)
			{
				return;
			}
			DoTransform(transformation);
			InvalidateCachedValues();
			OnMeshChanged();
			OnPropertyChanged(string.Empty);
		}

		protected abstract void DoTransform(ITransformation<V, double> transformation);

		protected void OnMeshChanged()
		{
			_boundingBox = null;
			_meshChanged?.Invoke(this, EventArgs.Empty);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			if (!string.IsNullOrEmpty(propertyName))
			{
				InvalidateCachedValues();
			}
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
		}

		protected override object DoClone(object context)
		{
			var clone = (Geometry<V>)base.DoClone(context);
			clone._meshChanged = null;
			clone._boundingBox = null;
			return clone;
		}

		public override string ToString() => Name;

		/// <summary>
		/// Builds a geometry back from its data: derived types create the object and fill it.
		/// </summary>
		public abstract class Activator : IObjectActivator
		{
			public virtual bool CanFillProperties => true;

			public abstract object CreateObject(IDeserializationData data);

			public abstract void FillProperties(IDeserializationData data, object item);
		}
	}

	/// <summary>
	/// A geometry placed by a transformation of its own (a shape made about the origin and then
	/// moved, turned and scaled).
	/// </summary>
	public abstract class GeometryWithTransformation<V> : Geometry<V>, IGeometryWithTransformation<V>
	{
		public static readonly IProperty TransformationProperty = PropertyHelper.PropertyOf<GeometryWithTransformation<V>>(nameof(Transformation));

		ITransformation<V, double> _transformation;

		[NonSerialized]
		ITransformation<V, double> _inverseTransformation;

		public ITransformation<V, double> Transformation
		{
			get => _transformation;
			set
			{
				if (value != null && value.IsIdentity)
				{
					value = null;
				}
				_inverseTransformation = null;
				if (SetValue(nameof(Transformation), !Equals(_transformation, value), value, ref _transformation))
				{
					OnMeshChanged();
				}
			}
		}

		public bool HasTransformation => _transformation != null;

		/// <summary>
		/// Drops the transformation without telling anyone.
		/// </summary>
		protected void ResetTransformation()
		{
			_transformation = null;
			_inverseTransformation = null;
		}

		public ITransformation<V, double> InverseTransformation => _transformation == null ? null : _inverseTransformation ??= _transformation.Inverse;

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { TransformationProperty });

		/// <summary>
		/// The own transformation followed by <paramref name="transformation"/>.
		/// </summary>
		protected ITransformation<V, double> Total(ITransformation<V, double> transformation)
		{
			return _transformation.AppendIfNotNull(transformation);
		}

		public override OrientedBoundingBox<V> CreateOrientedBoundingBox(ITransformation<V, double> transformation)
		{
			var box = CreateBoundingBox();
			V min = box.MinCorner;
			V max = box.MaxCorner;
			GrowLocalBoundingBox(ref min, ref max);
			box.MinCorner = min;
			box.MaxCorner = max;
			return box.IsEmpty ? null : new OrientedBoundingBox<V>(box, Total(transformation));
		}

		/// <summary>
		/// Grows the box by the geometry without its own transformation.
		/// </summary>
		protected abstract void GrowLocalBoundingBox(ref V minCorner, ref V maxCorner);

		protected override void DoTransform(ITransformation<V, double> transformation)
		{
			_inverseTransformation = null;
			_transformation = Total(transformation);
		}

		protected void SerializeTransformation(ISerializationData data)
		{
			if (_transformation != null)
			{
				data.AddReferenceType(_transformation, nameof(Transformation));
			}
		}

		protected void DeserializeTransformation(IDeserializationData data)
		{
			_transformation = data.GetPropertyValue<ITransformation<V, double>>(nameof(Transformation), null);
			_inverseTransformation = null;
		}

		protected override object DoClone(object context)
		{
			var clone = (GeometryWithTransformation<V>)base.DoClone(context);
			clone._inverseTransformation = null;
			return clone;
		}
	}

	/// <summary>
	/// The property of the transformation of three-dimensional geometries.
	/// </summary>
	public static class GeometryWithTransformation
	{
		public static IProperty TransformationProperty => GeometryWithTransformation<Vector3>.TransformationProperty;
	}
}
