/*
 * Builds solids from a planar base: a prism that moves the base along its normal, and a cone that
 * joins it to an apex above its middle, plus two corner-cut rectangles that can serve as such a
 * base. ExtrudedGeometry holds the base, watches it for changes and turns it into a point outline
 * according to its concrete type. The subclasses build faces from that outline (bottom first, then
 * top or sides) and pass them through Oriented, which turns them inward when Flipped is set.
 * CornerCutShape builds its outline from a width-by-height rectangle, replaces one corner with the
 * points its subclass returns from CutCorner, then shifts the outline to the chosen origin before
 * the transformation places it. Serialization writes the base, the flip flag and the
 * transformation through shared helpers; each Activator creates an empty instance and then fills
 * its fields directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3.CornerShape;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// A solid made from a planar base: its faces face out, or with <see cref="Flipped"/> in
	/// (the inside of a room).
	/// </summary>
	public abstract class ExtrudedGeometry : FacetedSolid
	{
		public static readonly IProperty BaseProperty = PropertyHelper.PropertyOf<ExtrudedGeometry>(nameof(Base));

		IExtrudable _base;
		bool _flipped;

		protected ExtrudedGeometry(IExtrudable baseGeometry, bool flipped)
		{
			_base = baseGeometry;
			_flipped = flipped;
			// Registering routes the base's change events to OnSubChanged, which then clears
			// cached values and raises a mesh change; DoClone and DeserializeBase register again
			// for the base they set.
			RegisterSubChange(true, _base, nameof(Base));
		}

		public IExtrudable Base
		{
			get => _base;
			set
			{
				// The change test is reference inequality, so assigning the same base object again
				// raises no mesh change.
				if (SetValue(nameof(Base), value != _base, value, ref _base, true))
				{
					OnMeshChanged();
				}
			}
		}

		public bool Flipped
		{
			get => _flipped;
			set
			{
				if (SetValue(nameof(Flipped), value, ref _flipped))
				{
					OnMeshChanged();
				}
			}
		}

		public override string Name => Properties.Resources.ExtrudedGeometry;

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { BaseProperty });

		/// <summary>
		/// Turns the faces to the other side.
		/// </summary>
		public void Flip() => Flipped = !_flipped;

		/// <summary>
		/// The outline of the base (transformed by the base's own transformation),
		/// counterclockwise about its normal.
		/// </summary>
		protected Vector3[] BaseOutline(IParametricCurveMesher mesher)
		{
			// The first case that matches wins, so a type that fits several cases takes the
			// earliest one.
			switch (_base)
			{
				case Polygon polygon:
					return polygon.Points.ToArray();
				case Rectangle rectangle:
					return rectangle.TransformedCorners;
				case Ellipse ellipse:
					// The segment count is never below MinMeshStep; without a mesher it is 36, so
					// a null mesher gives max(MinMeshStep, 36) outline points.
					return ellipse.Outline(System.Math.Max(MeshParameters<Vector3>.MinMeshStep, mesher?.SegmentsCount(ellipse.Circumference, 2 * System.Math.PI) ?? 36));
				case IGeometryWithBorderCorners<Vector3> corners:
					return corners.BorderCorners;
				case null:
					return new Vector3[0];
				default:
					var polylines = new PolylineMesh();
					// Unknown bases are meshed as polylines, with a uniform mesher of step 0.1
					// when none is given; only the first polyline is used, and Distinct drops
					// repeated points such as a closing point equal to the start.
					_base.Mesh(polylines, new SurfaceMeshParameters<Vector3>(mesher ?? new UniformParametricCurveMesher(0.1), null));
					return polylines.ChildrenCount == 0 ? new Vector3[0] : polylines.ChildrenIndexes[0].GetValues(polylines.Points).Distinct().ToArray();
			}
		}

		/// <summary>
		/// Reverses the point order and the normals of each face in place when flipped. The normals
		/// are reversed too, so each stays with its point, and they are negated. Example: a side
		/// quad a, b, b+e, a+e with normals na, nb, nb, na becomes a+e, b+e, b, a with -na, -nb,
		/// -nb, -na. The face arrays are built anew by Faces on each enumeration, so enumerating
		/// twice does not reverse them back.
		/// </summary>
		protected IEnumerable<(Vector3[] Points, Vector3[] Normals)> Oriented(IEnumerable<(Vector3[] Points, Vector3[] Normals)> faces)
		{
			foreach (var face in faces)
			{
				if (_flipped)
				{
					Array.Reverse(face.Points);
					if (face.Normals != null)
					{
						Array.Reverse(face.Normals);
						for (int i = 0; i < face.Normals.Length; i++)
						{
							face.Normals[i] = face.Normals[i].Negated;
						}
					}
				}
				yield return face;
			}
		}

		public override void InvalidateCachedValues()
		{
			base.InvalidateCachedValues();
			_base?.InvalidateCachedValues();
		}

		protected override void OnSubChanged(object sender, EventArgs e, object data)
		{
			base.OnSubChanged(sender, e, data);
			// Only events from the current base invalidate the caches and the mesh; other senders
			// get just the base-class handling.
			if (sender == _base)
			{
				InvalidateCachedValues();
				OnMeshChanged();
			}
		}

		protected override object DoClone(object context)
		{
			var clone = (ExtrudedGeometry)base.DoClone(context);
			// The clone holds the result of the base's Clone and registers it, so that base's
			// events reach the clone's OnSubChanged and not this one's.
			clone._base = _base?.Clone() as IExtrudable;
			clone.RegisterSubChange(true, clone._base, nameof(Base));
			return clone;
		}

		protected void SerializeBase(ISerializationData data)
		{
			data.AddReferenceType(_base, nameof(Base));
			data.AddValueType(_flipped, nameof(Flipped));
			SerializeTransformation(data);
		}

		protected void DeserializeBase(IDeserializationData data)
		{
			// Missing values give a null base and an unflipped solid; the fields are set directly,
			// so no change or mesh event is raised.
			_base = data.GetPropertyValue<IExtrudable>(nameof(Base), null);
			_flipped = data.GetPropertyValue(nameof(Flipped), false);
			RegisterSubChange(true, _base, nameof(Base));
			DeserializeTransformation(data);
		}
	}

	/// <summary>
	/// A prism: the base moved along its normal by <see cref="Height"/>.
	/// </summary>
	public class ExtrudedGeometryVector : ExtrudedGeometry
	{
		public static readonly IProperty HeightProperty = PropertyHelper.PropertyOf<ExtrudedGeometryVector>(nameof(Height));

		double _height;

		public ExtrudedGeometryVector(IExtrudable baseGeometry, double height, bool flipped = false)
			: base(baseGeometry, flipped)
		{
			_height = height;
		}

		public double Height
		{
			get => _height;
			set
			{
				if (SetValue(nameof(Height), value, ref _height))
				{
					OnMeshChanged();
				}
			}
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { HeightProperty });

		/// <summary>
		/// The normal of the base times the height (without the own transformation).
		/// </summary>
		public Vector3 ExtrusionVector => Base == null || Base.PlaneNormal.IsNaN() ? Vector3.Zero : Base.PlaneNormal * _height;

		/// <summary>
		/// A zero or negative height is invalid, and then the prism's Border yields nothing.
		/// </summary>
		public override bool IsValidSolid => Base != null && Base.IsValidSurface && _height > 0;

		/// <summary>
		/// The corners of the base, then those of the top (without the own transformation).
		/// </summary>
		public Vector3[] Corners
		{
			get
			{
				Vector3[] outline = BaseOutline(null);
				Vector3 e = ExtrusionVector;
				// The first n points are the base and the next n are the top, so point i+n lies
				// above point i; a rectangle base gives 8 points, with point 4 equal to point 0
				// plus the extrusion.
				return outline.Concat(outline.Select(p => p + e)).ToArray();
			}
		}

		/// <summary>
		/// The top face: the base moved by the extrusion, facing along it (against it when
		/// flipped).
		/// </summary>
		public IExtrudable Top
		{
			get
			{
				// The extrusion runs along the base normal, so the moved base already faces out
				// and needs a flip only for the flipped solid; Bottom is the mirror case.
				var top = (IExtrudable)Base.Clone();
				top.Transform(MatrixD3.Translation(ExtrusionVector));
				if (Flipped)
				{
					top.Flip();
				}
				return top;
			}
		}

		/// <summary>
		/// The bottom face: the base facing against the extrusion (along it when flipped).
		/// </summary>
		public IExtrudable Bottom
		{
			get
			{
				var bottom = (IExtrudable)Base.Clone();
				if (!Flipped)
				{
					bottom.Flip();
				}
				return bottom;
			}
		}

		protected override IEnumerable<(Vector3[] Points, Vector3[] Normals)> LocalFaces(IParametricCurveMesher mesher)
		{
			return Oriented(Faces(mesher));
		}

		IEnumerable<(Vector3[] Points, Vector3[] Normals)> Faces(IParametricCurveMesher mesher)
		{
			Vector3[] outline = BaseOutline(mesher);
			// Fewer than three outline points give no faces at all.
			if (outline.Length < 3)
			{
				yield break;
			}
			Vector3 e = ExtrusionVector;
			// The order bottom, top, then one side per edge is relied on by Border, which skips
			// the first two faces.
			yield return (outline.Reverse().ToArray(), null);
			yield return (outline.Select(p => p + e).ToArray(), null);
			// Only an ellipse base gets side normals: each points from the middle toward the
			// outline point within the base plane, and the quad takes na, nb, nb, na so that
			// points above each other share a normal. Other bases get null normals.
			bool curved = Base is Ellipse;
			for (int i = 0; i < outline.Length; i++)
			{
				Vector3 a = outline[i];
				Vector3 b = outline[(i + 1) % outline.Length];
				Vector3[] normals = null;
				if (curved)
				{
					Vector3 middle = Base.Middle;
					Vector3 na = Plane.ProjectVectorOnPlane(Base.PlaneNormal, a - middle).Normalized;
					Vector3 nb = Plane.ProjectVectorOnPlane(Base.PlaneNormal, b - middle).Normalized;
					normals = new[] { na, nb, nb, na };
				}
				// With the outline counterclockwise about the normal, the quad a, b, b+e, a+e
				// faces out. Example: edge (0,0,0) to (1,0,0) with e along X3 gives the normal
				// direction X1 × X3 = -X2, away from a unit square above that edge.
				yield return (new[] { a, b, b + e, a + e }, normals);
			}
		}

		/// <summary>
		/// The bottom, the top and the sides, facing out (in when flipped).
		/// </summary>
		public override IEnumerable<ISurface<Vector3>> Border
		{
			get
			{
				if (!IsValidSolid)
				{
					yield break;
				}
				// Top and Bottom return fresh clones, so transforming them here leaves the base
				// untouched.
				ISurface<Vector3> bottom = Bottom;
				ISurface<Vector3> top = Top;
				if (Transformation != null)
				{
					bottom.Transform(Transformation);
					top.Transform(Transformation);
				}
				yield return bottom;
				yield return top;
				// The sides are already turned by Oriented; the two skipped faces are replaced by
				// the base-shaped surfaces above, so an ellipse base keeps its curved top and
				// bottom.
				foreach (var face in LocalFaces(null).Skip(2))
				{
					Transformation?.TransformPoints(face.Points);
					yield return new Polygon(face.Points);
				}
			}
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			// Height is compared within the distance tolerance and the base with the same
			// tolerances, while the transformations must be equal by Equals; a null base matches
			// only a null base.
			return other is ExtrudedGeometryVector extruded && extruded.Flipped == Flipped && System.Math.Abs(extruded._height - _height) <= tolerances.DistanceTolerance
				&& Equals(extruded.Transformation, Transformation) && (Base == null ? extruded.Base == null : Base.Equals(extruded.Base, tolerances));
		}

		public override void Serialize(ISerializationData data)
		{
			SerializeBase(data);
			data.AddValueType(_height, nameof(Height));
		}

		public new class Activator : Geometry<Vector3>.Activator
		{
			/// <summary>
			/// Starts with a null base and zero height; FillProperties then sets the fields without
			/// raising change events.
			/// </summary>
			public override object CreateObject(IDeserializationData data) => new ExtrudedGeometryVector(null, 0);

			public override void FillProperties(IDeserializationData data, object item)
			{
				var extruded = (ExtrudedGeometryVector)item;
				extruded.DeserializeBase(data);
				extruded._height = data.GetPropertyValue(nameof(Height), 0.0);
			}
		}
	}

	/// <summary>
	/// A cone: the base joined to the point at <see cref="Height"/> above its middle.
	/// </summary>
	public class ExtrudedGeometryPoint : ExtrudedGeometry
	{
		double _height;

		public ExtrudedGeometryPoint(IExtrudable baseGeometry, double height, bool flipped = false)
			: base(baseGeometry, flipped)
		{
			_height = height;
		}

		public double Height
		{
			get => _height;
			set
			{
				if (SetValue(nameof(Height), value, ref _height))
				{
					OnMeshChanged();
				}
			}
		}

		public override bool IsValidSolid => Base != null && Base.IsValidSurface && _height > 0;

		Vector3 Apex => Base.Middle + Base.PlaneNormal * _height;

		protected override IEnumerable<(Vector3[] Points, Vector3[] Normals)> LocalFaces(IParametricCurveMesher mesher)
		{
			return Oriented(Faces(mesher));
		}

		IEnumerable<(Vector3[] Points, Vector3[] Normals)> Faces(IParametricCurveMesher mesher)
		{
			Vector3[] outline = BaseOutline(mesher);
			// A NaN normal would make the apex NaN, so such a base gives no faces.
			if (outline.Length < 3 || Base.PlaneNormal.IsNaN())
			{
				yield break;
			}
			Vector3 apex = Apex;
			yield return (outline.Reverse().ToArray(), null);
			for (int i = 0; i < outline.Length; i++)
			{
				// Each side triangle runs from an outline point to the next one and then to the
				// apex. This faces out, like the prism's side quads.
				yield return (new[] { outline[i], outline[(i + 1) % outline.Length], apex }, null);
			}
		}

		public override IEnumerable<ISurface<Vector3>> Border
		{
			get
			{
				// Every face, the bottom included, becomes a polygon here, so an ellipse base
				// appears as its meshed outline of max(MinMeshStep, 36) points.
				foreach (var face in LocalFaces(null))
				{
					Transformation?.TransformPoints(face.Points);
					yield return new Polygon(face.Points);
				}
			}
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			return other is ExtrudedGeometryPoint extruded && extruded.Flipped == Flipped && System.Math.Abs(extruded._height - _height) <= tolerances.DistanceTolerance
				&& Equals(extruded.Transformation, Transformation) && (Base == null ? extruded.Base == null : Base.Equals(extruded.Base, tolerances));
		}

		public override void Serialize(ISerializationData data)
		{
			SerializeBase(data);
			data.AddValueType(_height, nameof(Height));
		}

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new ExtrudedGeometryPoint(null, 0);

			public override void FillProperties(IDeserializationData data, object item)
			{
				var extruded = (ExtrudedGeometryPoint)item;
				extruded.DeserializeBase(data);
				extruded._height = data.GetPropertyValue(nameof(Height), 0.0);
			}
		}
	}

	/// <summary>
	/// The base of the shapes cut from a rectangle at a corner, in the X1-X2 plane facing E3 and
	/// placed by their transformation.
	/// </summary>
	public abstract class CornerCutShape : GeometryWithTransformation<Vector3>, IExtrudable, IGeometryWithBorderCorners<Vector3>, IGeometryWithBorder<ICurve<Vector3>, Vector3>
	{
		Size2 _size;
		Size2 _cut;
		Corner _corner;
		OriginLocation _originLocation;

		protected CornerCutShape(Size2 size, Size2 cut, Corner corner, OriginLocation originLocation)
		{
			_size = size;
			_cut = cut;
			_corner = corner;
			_originLocation = originLocation;
		}

		public Size2 Size => _size;

		public Size2 Cut => _cut;

		public Corner Corner => _corner;

		public override int Dimension => 3;

		public override bool IsTransformable => true;

		/// <summary>
		/// The outline from the lower left of the bounding rectangle, counterclockwise, with the
		/// corner <see cref="Corner"/> cut: the corner point replaced by the given points.
		/// </summary>
		protected abstract Vector3[] CutCorner(Vector3 corner, Vector3 alongX, Vector3 alongY);

		/// <summary>
		/// The outline before the transformation.
		/// </summary>
		public Vector3[] LocalPoints
		{
			get
			{
				double w = _size.Width, h = _size.Height;
				// The cut is clamped to the rectangle. Example: size 4 by 3 with cut 5 by 1 gives
				// a = 4, b = 1.
				double a = System.Math.Min(_cut.Width, w), b = System.Math.Min(_cut.Height, h);
				Vector3[] box = { new Vector3(0, 0, 0), new Vector3(w, 0, 0), new Vector3(w, h, 0), new Vector3(0, h, 0) };
				// Box index of the cut corner in counterclockwise order: 0 is (0,0), 1 is (w,0), 2
				// is (w,h), 3 is (0,h); any value other than the first three selects 3.
				int cut = _corner == Corner.BottomLeft ? 0 : _corner == Corner.BottomRight ? 1 : _corner == Corner.TopRight ? 2 : 3; // TopLeft and LeftTop
				var points = new List<Vector3>();
				for (int i = 0; i < 4; i++)
				{
					if (i != cut)
					{
						points.Add(box[i]);
						continue;
					}
					Vector3 c = box[i];
					// The cut runs a along X1 and b along X2 into the rectangle.
					var alongX = new Vector3(c.X1 == 0 ? a : w - a, c.X2, 0);
					// Example: w = 4, h = 3, a = b = 1, corner 2 at (4,3): alongX is (3,3) on the
					// top edge and alongY is (4,2) on the right edge.
					var alongY = new Vector3(c.X1, c.X2 == 0 ? b : h - b, 0);
					// Counterclockwise the bottom right and top left corners are reached along a
					// horizontal edge, the other two along a vertical one; the cut points follow
					// in that order.
					bool xFirst = i == 1 || i == 3;
					// For corner 2 this passes (4,2) first and then (3,3), matching the arrival
					// along the right edge.
					points.AddRange(xFirst ? CutCorner(c, alongX, alongY) : CutCorner(c, alongY, alongX));
				}
				Vector3 offset = Offset(points);
				// Subtracting the offset puts the chosen origin point at the local origin.
				return points.Select(p => p - offset).ToArray();
			}
		}

		/// <summary>
		/// BottomLeft keeps the rectangle's lower left at the origin, BottomCenter centres the
		/// bottom edge, CenterMetric uses the centroid of the cut outline, and any other value uses
		/// the centre of the uncut rectangle.
		/// </summary>
		Vector3 Offset(IList<Vector3> points)
		{
			switch (_originLocation)
			{
				case OriginLocation.BottomLeft:
					return Vector3.Zero;
				case OriginLocation.BottomCenter:
					return new Vector3(_size.Width / 2, 0, 0);
				case OriginLocation.CenterMetric:
					return Helper.PolygonCentroid(points);
				default:
					return new Vector3(_size.Width / 2, _size.Height / 2, 0);
			}
		}

		/// <summary>
		/// The outline as a polygon (without the transformation).
		/// </summary>
		public Polygon Polygon => new Polygon(LocalPoints);

		public Vector3[] BorderCorners
		{
			get
			{
				// LocalPoints builds a new array on each call, so transforming it in place changes
				// no stored state.
				Vector3[] points = LocalPoints;
				Transformation?.TransformPoints(points);
				return points;
			}
		}

		public Vector3 PlaneNormal => FlatShapes.Normal(Transformation);

		public Vector3 Middle
		{
			get
			{
				Vector3 m = Helper.PolygonCentroid(LocalPoints);
				return Transformation == null ? m : Transformation.TransformPoint(m);
			}
		}

		public double PlaneD => Plane.DistanceFromOrigin(Middle, PlaneNormal);

		public Plane Plane => new Plane(Middle, PlaneNormal);

		/// <summary>
		/// The absolute value keeps the area positive whichever way the transformation turns the
		/// outline.
		/// </summary>
		public double Area => System.Math.Abs(Helper.PolygonArea(BorderCorners, PlaneNormal));

		public bool IsValidSurface => _size.Width > 0 && _size.Height > 0;

		public IEnumerable<ICurve<Vector3>> Border => FlatShapes.Border(BorderCorners);

		public void Flip()
		{
			// Flipping changes only the transformation: a flip about the local centroid is
			// combined with the current one, while size, cut and corner stay as they are.
			Transformation = FlatShapes.Flip(Helper.PolygonCentroid(LocalPoints)).AppendIfNotNull(Transformation);
		}

		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			if (IsValidSurface)
			{
				FlatShapes.Mesh(LocalPoints, Transformation, mesh, parameters);
			}
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			return new PolygonsIntersectable(new[] { LocalPoints }, Total(transformation), false);
		}

		public override void GrowBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
		{
			Helper.Grow(LocalPoints, ref minCorner, ref maxCorner, Total(transformation));
		}

		protected override void GrowLocalBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner)
		{
			Helper.Grow(LocalPoints, ref minCorner, ref maxCorner, null);
		}

		public override void AddSnapData(SnapData<Vector3> snapData)
		{
			Vector3[] corners = BorderCorners;
			snapData.Corners.AddRange(corners);
			snapData.Edges.AddRange(PolylineBase<Vector3>.CreateTupleSegments(corners, true));
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			// Compares exactly and ignores the tolerances; the concrete types must match, so an
			// LShape and a SlantCornerShape with equal parameters differ.
			return other is CornerCutShape shape && shape.GetType() == GetType() && shape._size == _size && shape._cut == _cut && shape._corner == _corner && shape._originLocation == _originLocation && Equals(shape.Transformation, Transformation);
		}

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			// The hash is built from the raw bytes of the transformed corners, so corners that
			// differ only within the tolerance still give different bytes.
			foreach (Vector3 p in BorderCorners)
			{
				hash.ValueHashCodes.AddRange(BitConverter.GetBytes(p.X1));
				hash.ValueHashCodes.AddRange(BitConverter.GetBytes(p.X2));
				hash.ValueHashCodes.AddRange(BitConverter.GetBytes(p.X3));
			}
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_size, nameof(Size));
			data.AddValueType(_cut, nameof(Cut));
			data.AddValueType(_corner, nameof(Corner));
			// The key is a literal string, and Deserialize must read the same string.
			data.AddValueType(_originLocation, "OriginLocation");
			SerializeTransformation(data);
		}

		protected void Deserialize(IDeserializationData data)
		{
			// Missing values keep the current fields, which after an Activator are zero sizes,
			// TopLeft and Center.
			_size = data.GetPropertyValue(nameof(Size), _size);
			_cut = data.GetPropertyValue(nameof(Cut), _cut);
			_corner = data.GetPropertyValue(nameof(Corner), _corner);
			_originLocation = data.GetPropertyValue("OriginLocation", _originLocation);
			DeserializeTransformation(data);
		}
	}

	/// <summary>
	/// A rectangle with a rectangular part of <see cref="CornerCutShape.Cut"/> cut away at a corner.
	/// </summary>
	public class LShape : CornerCutShape
	{
		public LShape(Size2 size, Size2 cut, Corner corner, OriginLocation originLocation)
			: base(size, cut, corner, originLocation)
		{
		}

		public override string Name => nameof(LShape);

		protected override Vector3[] CutCorner(Vector3 corner, Vector3 first, Vector3 second)
		{
			// The inner corner of the cut lies a along X1 and b along X2 from the cut corner.
			var inner = new Vector3(first.X1 != corner.X1 ? first.X1 : second.X1, first.X2 != corner.X2 ? first.X2 : second.X2, 0);
			return new[] { first, inner, second };
		}

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new LShape(Size2.Zero, Size2.Zero, Corner.TopLeft, OriginLocation.Center);

			public override void FillProperties(IDeserializationData data, object item) => ((LShape)item).Deserialize(data);
		}
	}

	/// <summary>
	/// A rectangle with a corner cut off by a slant line a along X1 and b along X2 from it.
	/// </summary>
	public class SlantCornerShape : CornerCutShape
	{
		public SlantCornerShape(Size2 size, Size2 cut, Corner corner, OriginLocation originLocation)
			: base(size, cut, corner, originLocation)
		{
		}

		public override string Name => nameof(SlantCornerShape);

		protected override Vector3[] CutCorner(Vector3 corner, Vector3 first, Vector3 second)
		{
			// With the same example the corner is replaced by (4,2) and (3,3), joined by one
			// slanted edge.
			return new[] { first, second };
		}

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new SlantCornerShape(Size2.Zero, Size2.Zero, Corner.TopLeft, OriginLocation.Center);

			public override void FillProperties(IDeserializationData data, object item) => ((SlantCornerShape)item).Deserialize(data);
		}
	}
}
