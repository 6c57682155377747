/*
 * Gives three-dimensional solids their mesh, intersection, bounding box, snap data, hash and
 * serialization. FacetedSolid derives all of these from one sequence of local faces that each
 * subclass yields; Cuboid and Cylinder supply the faces and, for Border, separate surfaces placed
 * by FaceMatrix with the solid's own transformation appended. Ellipsoid instead implements a
 * parametric surface that a surface mesher samples. Callers transform the yielded face arrays in
 * place, so LocalFaces must build new arrays on every call. Deserialization first builds a
 * zero-size instance in CreateObject, then FillProperties writes the fields and the
 * transformation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Containments;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.Geometry;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace LorsaRa.Math.LinearAlgebra.Geometry.D3
{
	/// <summary>
	/// What the solids bounded by planar faces share: the faces (outward, counterclockwise) give
	/// the mesh, the box and the intersectable.
	/// </summary>
	public abstract class FacetedSolid : GeometryWithTransformation<Vector3>, ISolid, IGeometryWithSurfaceBorder
	{
		public override int Dimension => 3;

		public override bool IsTransformable => true;

		/// <summary>
		/// Mesh produces nothing for a solid that reports false here.
		/// </summary>
		public abstract bool IsValidSolid { get; }

		/// <summary>
		/// The faces before the own transformation, each with the normals at its corners (null
		/// for a flat face), for curved sides divided by the curve mesher given.
		/// </summary>
		protected abstract IEnumerable<(Vector3[] Points, Vector3[] Normals)> LocalFaces(IParametricCurveMesher mesher);

		public abstract IEnumerable<ISurface<Vector3>> Border { get; }

		/// <summary>
		/// Meshing moves each local face by the own transformation, then adds it either as a planar
		/// surface patch or as a closed outline, depending on what kind of mesh receives it.
		/// </summary>
		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			if (!IsValidSolid)
			{
				return;
			}
			// The same faces serve both kinds of mesh; only a surface mesh gets filled polygons.
			bool surface = mesh is ISurface<Vector3>;
			double maxPartSize = parameters?.SurfaceMesher?.MaxPartSize ?? double.PositiveInfinity;
			foreach (var (points, normals) in LocalFaces(parameters?.CurveMesher))
			{
				// Transforms the yielded array in place, which is harmless only because LocalFaces
				// creates a new array for each face on each call.
				Transformation?.TransformPoints(points);
				// Flat faces yield null normals and are left to the planar mesher; per-corner
				// normals of curved sides are moved as directions and renormalized, since a
				// scaling transformation changes their length.
				if (normals != null && Transformation != null)
				{
					for (int i = 0; i < normals.Length; i++)
					{
						normals[i] = Transformation.TransformVector(normals[i]).Normalized;
					}
				}
				if (surface)
				{
					// The face normal is computed from the already transformed points, so it is
					// never transformed separately.
					Helper.MeshPlanarPolygon(points, Helper.NewellsNormal(points), normals, mesh, maxPartSize, parameters?.RequiredSurfaceChannels);
				}
				else
				{
					// A wire mesh gets each face as a closed outline, so an edge shared by two
					// faces is drawn twice.
					mesh.AddCurvePart(points, true, parameters?.RequiredCurveChannels);
				}
			}
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			// Uses the untransformed faces at the default segment count and hands the placement to
			// the intersectable through Total.
			return new PolygonsIntersectable(LocalFaces(null).Select(f => (IList<Vector3>)f.Points), Total(transformation), true);
		}

		/// <summary>
		/// Every face point is passed through the total transformation; a corner shared by several
		/// faces is passed once per face.
		/// </summary>
		public override void GrowBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
		{
			ITransformation<Vector3, double> total = Total(transformation);
			foreach (var face in LocalFaces(null))
			{
				Helper.Grow(face.Points, ref minCorner, ref maxCorner, total);
			}
		}

		/// <summary>
		/// The same face points with no transformation give the box in local coordinates.
		/// </summary>
		protected override void GrowLocalBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner)
		{
			foreach (var face in LocalFaces(null))
			{
				Helper.Grow(face.Points, ref minCorner, ref maxCorner, null);
			}
		}

		/// <summary>
		/// Snap corners are the transformed face points without exact duplicates; edges are added
		/// face by face.
		/// </summary>
		public override void AddSnapData(SnapData<Vector3> snapData)
		{
			foreach (var face in LocalFaces(null))
			{
				Vector3[] points = face.Points;
				Transformation?.TransformPoints(points);
				foreach (Vector3 p in points)
				{
					// Contains compares exact coordinates, so a cuboid's eight corners are kept
					// once each although every corner appears in three faces.
					if (!snapData.Corners.Contains(p))
					{
						snapData.Corners.Add(p);
					}
				}
				// Edges are not deduplicated: an edge shared by two faces is added once for each.
				snapData.Edges.AddRange(PolylineBase<Vector3>.CreateTupleSegments(points, true));
			}
		}

		/// <summary>
		/// Hashes the local face points and then, only when the transformation is a MatrixD3, its
		/// twelve stored entries; any other transformation type adds nothing.
		/// </summary>
		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			foreach (var face in LocalFaces(null))
			{
				foreach (Vector3 p in face.Points)
				{
					hash.ValueHashCodes.AddRange(BitConverter.GetBytes(p.X1));
					hash.ValueHashCodes.AddRange(BitConverter.GetBytes(p.X2));
					hash.ValueHashCodes.AddRange(BitConverter.GetBytes(p.X3));
				}
			}
			if (Transformation is MatrixD3 m)
			{
				foreach (double value in new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33, m.M41, m.M42, m.M43 })
				{
					hash.ValueHashCodes.AddRange(BitConverter.GetBytes(value));
				}
			}
		}

		/// <summary>
		/// The matrix placing the X1-X2 plane (a rectangle or an ellipse) at <paramref name="center"/>
		/// with its X1 axis along <paramref name="u"/> and facing <paramref name="normal"/>.
		/// </summary>
		protected static MatrixD3 FaceMatrix(Vector3 center, Vector3 u, Vector3 normal)
		{
			// For a unit u perpendicular to a unit normal, v = normal × u makes u × v equal the
			// normal. Example: u = E1 and normal = E2Negated give v = E3, so the local X2 axis
			// runs along X3.
			Vector3 v = normal.CrossProduct(u);
			return new MatrixD3(u.X1, u.X2, u.X3, 0, v.X1, v.X2, v.X3, 0, normal.X1, normal.X2, normal.X3, 0, center.X1, center.X2, center.X3, 1);
		}

		/// <summary>
		/// With no mesher this gives 36 segments, raised to MinMeshStep when that is larger.
		/// </summary>
		protected static int Segments(IParametricCurveMesher mesher, double circumference)
		{
			return System.Math.Max(MeshParameters<Vector3>.MinMeshStep, mesher?.SegmentsCount(circumference, 2 * System.Math.PI) ?? 36);
		}
	}

	/// <summary>
	/// A box of a size, placed by its transformation.
	/// </summary>
	public class Cuboid : FacetedSolid, IGeometryWithBorderCorners<Vector3>, IGeometryWithHalfSize3
	{
		public static readonly IProperty SizeProperty = PropertyHelper.PropertyOf<Cuboid>(nameof(Size));

		Size3 _halfSize;
		OriginLocation3D _originLocation;

		/// <summary>
		/// The size is stored halved; Size doubles it back on reading.
		/// </summary>
		public Cuboid(Size3 size)
		{
			_halfSize = new Size3(size.Width / 2, size.Height / 2, size.Depth / 2);
		}

		public Cuboid(double width, double height, double depth)
			: this(new Size3(width, height, depth))
		{
		}

		public override string Name => Properties.Resources.Cuboid;

		public Size3 HalfSize
		{
			get => _halfSize;
			set
			{
				// The mesh is only marked as changed when SetValue reports that the value actually
				// changed.
				if (SetValue(nameof(HalfSize), value, ref _halfSize))
				{
					OnMeshChanged();
				}
			}
		}

		public Size3 Size
		{
			get => new Size3(_halfSize.Width * 2, _halfSize.Height * 2, _halfSize.Depth * 2);
			// Goes through HalfSize so that the change notification and OnMeshChanged run.
			set => HalfSize = new Size3(value.Width / 2, value.Height / 2, value.Depth / 2);
		}

		public OriginLocation3D OriginLocation
		{
			get => _originLocation;
			set
			{
				if (SetValue(nameof(OriginLocation), value, ref _originLocation))
				{
					OnMeshChanged();
				}
			}
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { SizeProperty });

		/// <summary>
		/// A zero or negative extent on any axis makes the cuboid invalid and unmeshed.
		/// </summary>
		public override bool IsValidSolid => _halfSize.Width > 0 && _halfSize.Height > 0 && _halfSize.Depth > 0;

		/// <summary>
		/// The middle before the transformation.
		/// </summary>
		public Vector3 NonTransformMiddle
		{
			get
			{
				// Shifts the local box so that the transformation's origin sits where
				// OriginLocation says.
				switch (_originLocation)
				{
					case OriginLocation3D.Bottom:
					case OriginLocation3D.BottomCenter:
					case OriginLocation3D.OnBottomCenter:
						// The origin is at the middle of the bottom face: half-size (1, 2, 3) puts
						// the middle at (0, 2, 0) and the bottom at X2 = 0.
						return new Vector3(0, _halfSize.Height, 0);
					case OriginLocation3D.Corner:
					case OriginLocation3D.Coner:
						// The origin is at the min corner: half-size (1, 2, 3) puts the middle at
						// (1, 2, 3), spanning 0..2, 0..4 and 0..6.
						return new Vector3(_halfSize.Width, _halfSize.Height, _halfSize.Depth);
					default:
						return Vector3.Zero;
				}
			}
		}

		/// <summary>
		/// The eight corners before the transformation: the bottom four (a polygon facing up),
		/// then the four above them.
		/// </summary>
		public Vector3[] Corners
		{
			get
			{
				Vector3 m = NonTransformMiddle;
				double w = _halfSize.Width, h = _halfSize.Height, d = _halfSize.Depth;
				// The four bottom corners go (-w,-d), (-w,d), (w,d), (w,-d) in X1 and X3; their
				// Newell normal points along +X2, and the top four repeat the order at +h.
				return new[]
				{
					m + new Vector3(-w, -h, -d), m + new Vector3(-w, -h, d), m + new Vector3(w, -h, d), m + new Vector3(w, -h, -d),
					m + new Vector3(-w, h, -d), m + new Vector3(-w, h, d), m + new Vector3(w, h, d), m + new Vector3(w, h, -d),
				};
			}
		}

		public Vector3[] TransformedCorners
		{
			get
			{
				Vector3[] corners = Corners;
				// Corners returns a new array, so the in-place transform leaves no shared state
				// behind.
				Transformation?.TransformPoints(corners);
				return corners;
			}
		}

		public Vector3[] BorderCorners => TransformedCorners;

		/// <summary>
		/// All six faces are flat, so every normal entry is null; their corner orders make each
		/// face point outward.
		/// </summary>
		protected override IEnumerable<(Vector3[] Points, Vector3[] Normals)> LocalFaces(IParametricCurveMesher mesher)
		{
			Vector3[] c = Corners;
			// The bottom corners are reversed so that this face points down, away from the box.
			yield return (new[] { c[0], c[3], c[2], c[1] }, null);
			yield return (new[] { c[4], c[5], c[6], c[7] }, null);
			// Example: c1, c2, c6 give edges (2w,0,0) and (2w,2h,0), whose cross product (0,0,4wh)
			// points along +X3, out of the front face at X3 = d.
			yield return (new[] { c[1], c[2], c[6], c[5] }, null);
			yield return (new[] { c[3], c[0], c[4], c[7] }, null);
			yield return (new[] { c[2], c[3], c[7], c[6] }, null);
			yield return (new[] { c[0], c[1], c[5], c[4] }, null);
		}

		/// <summary>
		/// The six faces as rectangles facing out.
		/// </summary>
		public override IEnumerable<ISurface<Vector3>> Border
		{
			get
			{
				Vector3 m = NonTransformMiddle;
				double w = _halfSize.Width, h = _halfSize.Height, d = _halfSize.Depth;
				// Each row gives a face centre, its local X1 direction, its outward normal and its
				// size along that local X1 and the derived local X2 (normal × U).
				var faces = new (Vector3 Center, Vector3 U, Vector3 Normal, Size2 Size)[]
				{
					(m - Vector3.E2 * h, Vector3.E1, Vector3.E2Negated, new Size2(2 * w, 2 * d)),
					(m + Vector3.E2 * h, Vector3.E1, Vector3.E2, new Size2(2 * w, 2 * d)),
					(m + Vector3.E3 * d, Vector3.E1, Vector3.E3, new Size2(2 * w, 2 * h)),
					(m - Vector3.E3 * d, Vector3.E1Negated, Vector3.E3Negated, new Size2(2 * w, 2 * h)),
					(m + Vector3.E1 * w, Vector3.E3Negated, Vector3.E1, new Size2(2 * d, 2 * h)),
					(m - Vector3.E1 * w, Vector3.E3, Vector3.E1Negated, new Size2(2 * d, 2 * h)),
				};
				foreach (var face in faces)
				{
					// Each Rectangle is first placed by its face matrix, with the cuboid's own
					// transformation appended when there is one.
					yield return new Rectangle(face.Size) { Transformation = FaceMatrix(face.Center, face.U, face.Normal).AppendIfNotNull(Transformation) };
				}
			}
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			// Origin location must match exactly and the transformations are compared with Equals,
			// not within a tolerance; only the half sizes allow the distance tolerance.
			return other is Cuboid cuboid && cuboid._originLocation == _originLocation && Equals(cuboid.Transformation, Transformation)
				&& System.Math.Abs(cuboid._halfSize.Width - _halfSize.Width) <= tolerances.DistanceTolerance
				&& System.Math.Abs(cuboid._halfSize.Height - _halfSize.Height) <= tolerances.DistanceTolerance
				&& System.Math.Abs(cuboid._halfSize.Depth - _halfSize.Depth) <= tolerances.DistanceTolerance;
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_halfSize, nameof(HalfSize));
			data.AddValueType(_originLocation, nameof(OriginLocation));
			SerializeTransformation(data);
		}

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Cuboid(Size3.Zero);

			/// <summary>
			/// Writes the fields directly, bypassing SetValue and OnMeshChanged; a missing property
			/// keeps the zero value set by CreateObject.
			/// </summary>
			public override void FillProperties(IDeserializationData data, object item)
			{
				var cuboid = (Cuboid)item;
				cuboid._halfSize = data.GetPropertyValue(nameof(HalfSize), cuboid._halfSize);
				cuboid._originLocation = data.GetPropertyValue(nameof(OriginLocation), cuboid._originLocation);
				cuboid.DeserializeTransformation(data);
			}
		}
	}

	/// <summary>
	/// An elliptic cylinder along E2 of a base size and a height, from the X1-X3 plane up (or,
	/// <see cref="Bidirectional"/>, centred on it).
	/// </summary>
	public class Cylinder : FacetedSolid
	{
		Size2 _halfBaseSize;
		double _height;
		bool _bidirectional;

		/// <summary>
		/// Base width lies along X1 and base height along X3, both stored halved.
		/// </summary>
		public Cylinder(Size2 baseSize, double height, bool bidirectional)
		{
			_halfBaseSize = baseSize / 2.0;
			_height = height;
			_bidirectional = bidirectional;
		}

		/// <summary>
		/// A circular cylinder of the diameter <paramref name="diameter"/>.
		/// </summary>
		public Cylinder(double diameter, double height, bool bidirectional)
			: this(new Size2(diameter, diameter), height, bidirectional)
		{
		}

		public override string Name => Properties.Resources.Cylinder;

		public Size2 HalfBaseSize
		{
			get => _halfBaseSize;
			set => SetValue(nameof(HalfBaseSize), value, ref _halfBaseSize);
		}

		/// <summary>
		/// The width (X1) and depth (X3) of the base.
		/// </summary>
		public Size2 BaseSize
		{
			get => new Size2(_halfBaseSize.Width * 2, _halfBaseSize.Height * 2);
			set => HalfBaseSize = value / 2.0;
		}

		public double Height
		{
			get => _height;
			set => SetValue(nameof(Height), value, ref _height);
		}

		public bool Bidirectional
		{
			get => _bidirectional;
			set => SetValue(nameof(Bidirectional), value, ref _bidirectional);
		}

		public override bool IsValidSolid => _halfBaseSize.Width > 0 && _halfBaseSize.Height > 0 && _height > 0;

		/// <summary>
		/// Example: height 4 gives X2 from -2 to 2 when bidirectional, otherwise from 0 to 4.
		/// </summary>
		double Bottom => _bidirectional ? -_height / 2 : 0;

		/// <summary>
		/// The perimeter of the base ellipse, used only to choose how many segments go around.
		/// </summary>
		double Circumference => new Ellipse(_halfBaseSize.Width * 2, _halfBaseSize.Height * 2).Circumference;

		/// <summary>
		/// Point i of n on the base ellipse at level y; the minus sign on X3 makes increasing i run
		/// counterclockwise when seen from +X2, and i = n returns to the angle of i = 0.
		/// </summary>
		Vector3 Ring(int i, int segments, double y)
		{
			double a = 2 * System.Math.PI * i / segments;
			return new Vector3(_halfBaseSize.Width * System.Math.Cos(a), y, -_halfBaseSize.Height * System.Math.Sin(a));
		}

		protected override IEnumerable<(Vector3[] Points, Vector3[] Normals)> LocalFaces(IParametricCurveMesher mesher)
		{
			// One segment count is shared by the caps and the sides, so their edges line up.
			int n = Segments(mesher, Circumference);
			double y0 = Bottom, y1 = Bottom + _height;
			// The bottom cap runs i = n, n-1, ..., 1, the reverse of the top, so it faces -X2;
			// Ring(n) lies at the angle of Ring(0).
			yield return (Enumerable.Range(0, n).Select(i => Ring(n - i, n, y0)).ToArray(), null);
			// The top cap in increasing order faces +X2.
			yield return (Enumerable.Range(0, n).Select(i => Ring(i, n, y1)).ToArray(), null);
			foreach (var side in Sides(n, y0, y1))
			{
				yield return side;
			}
		}

		IEnumerable<(Vector3[] Points, Vector3[] Normals)> Sides(int n, double y0, double y1)
		{
			// One quad per segment from bottom to top; the last quad uses Ring(n) to close the
			// loop at the first angle.
			for (int i = 0; i < n; i++)
			{
				Vector3 b0 = Ring(i, n, y0), b1 = Ring(i + 1, n, y0);
				Vector3 n0 = SideNormal(b0), n1 = SideNormal(b1);
				// Per-corner normals repeat along each vertical edge, so shading varies around the
				// side but not up it.
				yield return (new[] { b0, b1, Ring(i + 1, n, y1), Ring(i, n, y1) }, new[] { n0, n1, n1, n0 });
			}
		}

		/// <summary>
		/// Gradient of x²/a² + z²/b² at p, normalized: on a circle of radius 1, (1, y, 0) gives (1,
		/// 0, 0).
		/// </summary>
		Vector3 SideNormal(Vector3 p)
		{
			var n = new Vector3(p.X1 / (_halfBaseSize.Width * _halfBaseSize.Width), 0, p.X3 / (_halfBaseSize.Height * _halfBaseSize.Height));
			return n.Normalized;
		}

		/// <summary>
		/// The side (as a mesh) and the two end ellipses, facing out.
		/// </summary>
		public override IEnumerable<ISurface<Vector3>> Border
		{
			get
			{
				double y0 = Bottom, y1 = Bottom + _height;
				var side = new PolygonMesh();
				// With no mesher the border side always uses the default segment count,
				// independent of any mesh parameters.
				foreach (var face in Sides(Segments(null, Circumference), y0, y1))
				{
					side.AddSurfacePart(face.Points, face.Normals, null, null);
				}
				// The mesh is built in local coordinates and takes the cylinder's own
				// transformation object as its placement.
				side.Transformation = Transformation;
				yield return side;
				var size = new Size2(_halfBaseSize.Width * 2, _halfBaseSize.Height * 2);
				// The bottom ellipse faces -X2 and the top one +X2; FaceMatrix lays the ellipse
				// height along X3, matching the base depth.
				yield return new Ellipse(size) { Transformation = FaceMatrix(new Vector3(0, y0, 0), Vector3.E1, Vector3.E2Negated).AppendIfNotNull(Transformation) };
				yield return new Ellipse(size) { Transformation = FaceMatrix(new Vector3(0, y1, 0), Vector3.E1, Vector3.E2).AppendIfNotNull(Transformation) };
			}
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			// Same rules as Cuboid: exact bidirectional flag and transformation, sizes within the
			// distance tolerance.
			return other is Cylinder cylinder && cylinder._bidirectional == _bidirectional && Equals(cylinder.Transformation, Transformation)
				&& System.Math.Abs(cylinder._height - _height) <= tolerances.DistanceTolerance
				&& System.Math.Abs(cylinder._halfBaseSize.Width - _halfBaseSize.Width) <= tolerances.DistanceTolerance
				&& System.Math.Abs(cylinder._halfBaseSize.Height - _halfBaseSize.Height) <= tolerances.DistanceTolerance;
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_halfBaseSize, nameof(HalfBaseSize));
			data.AddValueType(_height, nameof(Height));
			data.AddValueType(_bidirectional, nameof(Bidirectional));
			SerializeTransformation(data);
		}

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Cylinder(Size2.Zero, 0, false);

			public override void FillProperties(IDeserializationData data, object item)
			{
				// Direct field writes as in Cuboid, with the zero-size instance's values as
				// defaults.
				var cylinder = (Cylinder)item;
				cylinder._halfBaseSize = data.GetPropertyValue(nameof(HalfBaseSize), cylinder._halfBaseSize);
				cylinder._height = data.GetPropertyValue(nameof(Height), cylinder._height);
				cylinder._bidirectional = data.GetPropertyValue(nameof(Bidirectional), cylinder._bidirectional);
				cylinder.DeserializeTransformation(data);
			}
		}
	}

	/// <summary>
	/// An ellipsoid of a size about the origin, placed by its transformation; meshed as a
	/// parametric surface (u around E2, v from the top down).
	/// </summary>
	public class Ellipsoid : GeometryWithTransformation<Vector3>, ISolid, IParametricSurface<Vector3>, IGeometryWithHalfSize3
	{
		public static readonly IProperty SizeProperty = PropertyHelper.PropertyOf<Ellipsoid>(nameof(Size));

		/// <summary>
		/// u goes once around E2 (0 to 2π) and v from top (0) to bottom (π), both ends included.
		/// </summary>
		static readonly IInterval<double> _uInterval = new Interval<double>(0, true, 2 * System.Math.PI, true);
		static readonly IInterval<double> _vInterval = new Interval<double>(0, true, System.Math.PI, true);

		Size3 _halfSize;

		/// <summary>
		/// A sphere of the diameter <paramref name="diameter"/>.
		/// </summary>
		public Ellipsoid(double diameter)
			: this(new Size3(diameter, diameter, diameter))
		{
		}

		public Ellipsoid(Size3 size)
		{
			_halfSize = new Size3(size.Width / 2, size.Height / 2, size.Depth / 2);
		}

		public override string Name => Properties.Resources.Ellipsoid;

		public override int Dimension => 3;

		public override bool IsTransformable => true;

		public Size3 HalfSize
		{
			get => _halfSize;
			set
			{
				if (SetValue(nameof(HalfSize), value, ref _halfSize))
				{
					OnMeshChanged();
				}
			}
		}

		public Size3 Size
		{
			get => new Size3(_halfSize.Width * 2, _halfSize.Height * 2, _halfSize.Depth * 2);
			set => HalfSize = new Size3(value.Width / 2, value.Height / 2, value.Depth / 2);
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { SizeProperty });

		public bool IsValidSolid => _halfSize.Width > 0 && _halfSize.Height > 0 && _halfSize.Depth > 0;

		/// <summary>
		/// The ends of the three axes, transformed.
		/// </summary>
		public Vector3[] TransformedCorners
		{
			get
			{
				double a = _halfSize.Width, b = _halfSize.Height, c = _halfSize.Depth;
				Vector3[] points = { new Vector3(a, 0, 0), new Vector3(-a, 0, 0), new Vector3(0, b, 0), new Vector3(0, -b, 0), new Vector3(0, 0, c), new Vector3(0, 0, -c) };
				Transformation?.TransformPoints(points);
				return points;
			}
		}

		/// <summary>
		/// The perimeter of the equator in the X1-X3 plane, which sets the step counts around.
		/// </summary>
		double Circumference => new Ellipse(_halfSize.Width * 2, _halfSize.Depth * 2).Circumference;

		#region IParametricSurface

		public IInterval<double> UInterval => _uInterval;

		public IInterval<double> VInterval => _vInterval;

		public bool UClosed => true;

		/// <summary>
		/// Both ends of v collapse to a single pole point, (0, b, 0) at v = 0 and (0, -b, 0) at v =
		/// π.
		/// </summary>
		public bool VBeginGrouped => true;

		public bool VEndGrouped => true;

		/// <summary>
		/// Example: a unit sphere's equator is about 6.283; step 0.5 gives ceil(12.57) = 13 steps
		/// around, if that exceeds twice MinMeshStep.
		/// </summary>
		public int UCount(double step, bool forceSplit) => System.Math.Max(MeshParameters<Vector3>.MinMeshStep * 2, (int)System.Math.Ceiling(Circumference / step));

		/// <summary>
		/// Half the u count by integer division, so 13 gives 6, never below MinMeshStep.
		/// </summary>
		public int VCount(double step, bool forceSplit) => System.Math.Max(MeshParameters<Vector3>.MinMeshStep, UCount(step, forceSplit) / 2);

		public void Positions(bool transform, Vector2[] uvs, IList<Vector3> positions)
		{
			foreach (Vector2 uv in uvs)
			{
				// x = a sin v cos u, y = b cos v, z = c sin v sin u, so u = 0 and v = π/2 give (a,
				// 0, 0).
				var p = new Vector3(_halfSize.Width * System.Math.Sin(uv.X2) * System.Math.Cos(uv.X1), _halfSize.Height * System.Math.Cos(uv.X2), _halfSize.Depth * System.Math.Sin(uv.X2) * System.Math.Sin(uv.X1));
				positions.Add(transform && Transformation != null ? Transformation.TransformPoint(p) : p);
			}
		}

		public void Normals(bool transform, Vector2[] uvs, IList<Vector3> normals)
		{
			var positions = new List<Vector3>();
			Positions(false, uvs, positions);
			foreach (Vector3 p in positions)
			{
				// The gradient of x²/a² + y²/b² + z²/c², normalized, taken at the untransformed
				// position; with transform set the result is then moved as a direction and
				// renormalized.
				Vector3 n = new Vector3(p.X1 / (_halfSize.Width * _halfSize.Width), p.X2 / (_halfSize.Height * _halfSize.Height), p.X3 / (_halfSize.Depth * _halfSize.Depth)).Normalized;
				normals.Add(transform && Transformation != null ? Transformation.TransformVector(n).Normalized : n);
			}
		}

		public void TextureCoordinates(Vector2[] uvs, IList<Vector2> textureCoordinates)
		{
			foreach (Vector2 uv in uvs)
			{
				// Maps u to 0..1 around and v to 0..1 from top to bottom.
				textureCoordinates.Add(new Vector2(uv.X1 / (2 * System.Math.PI), uv.X2 / System.Math.PI));
			}
		}

		#endregion

		public void Mesh(IMesh<Vector3> mesh, ISurfaceMeshParameters<Vector3> parameters)
		{
			if (!IsValidSolid)
			{
				return;
			}
			if (mesh is ISurface<Vector3>)
			{
				// A given surface mesher decides the sampling; otherwise a fixed count is used.
				if (parameters?.SurfaceMesher != null)
				{
					parameters.SurfaceMesher.Mesh(this, mesh, parameters);
				}
				else
				{
					// Steps of a 36th of the equator give about 36 steps around and half as many
					// from top to bottom.
					int u = UCount(Circumference / 36, false);
					ParametricSurfaceMesher.Mesh(this, mesh, parameters, u, u / 2);
				}
				return;
			}
			// A wire shows the three main ellipses.
			int n = System.Math.Max(MeshParameters<Vector3>.MinMeshStep, parameters?.CurveMesher?.SegmentsCount(Circumference, 2 * System.Math.PI) ?? 36);
			double a = _halfSize.Width, b = _halfSize.Height, c = _halfSize.Depth;
			// With the default of 36 points, each ellipse has its first point on a positive axis;
			// the three lie in the X1-X3, X1-X2 and X2-X3 planes.
			foreach (Func<double, Vector3> ring in new Func<double, Vector3>[]
			{
				t => new Vector3(a * System.Math.Cos(t), 0, c * System.Math.Sin(t)),
				t => new Vector3(a * System.Math.Cos(t), b * System.Math.Sin(t), 0),
				t => new Vector3(0, b * System.Math.Cos(t), c * System.Math.Sin(t)),
			})
			{
				// n points at equal angles, without repeating the first, since the part is added
				// as closed.
				Vector3[] points = Enumerable.Range(0, n).Select(i => ring(2 * System.Math.PI * i / n)).ToArray();
				Transformation?.TransformPoints(points);
				mesh.AddCurvePart(points, true, parameters?.RequiredCurveChannels);
			}
		}

		public override IIntersectable<Vector3> CreateIntersectable(ITransformation<Vector3, double> transformation = null)
		{
			var mesh = new PolygonMesh();
			// A fixed 48 by 24 mesh stands in for the surface in intersection tests, whatever the
			// mesh parameters.
			ParametricSurfaceMesher.Mesh(this, mesh, null, 48, 24);
			return mesh.CreateIntersectable(transformation);
		}

		public override void GrowBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner, ITransformation<Vector3, double> transformation)
		{
			ITransformation<Vector3, double> total = Total(transformation);
			// The eight corners of the local box ±HalfSize enclose the ellipsoid, so their
			// transformed images enclose the transformed ellipsoid, though usually not tightly.
			var box = new BoundingBox(Vector3.Zero, new Vector3(_halfSize.Width, _halfSize.Height, _halfSize.Depth));
			Helper.Grow(box.Corners, ref minCorner, ref maxCorner, total);
		}

		protected override void GrowLocalBoundingBox(ref Vector3 minCorner, ref Vector3 maxCorner)
		{
			// In local coordinates the two opposite corners are enough.
			Helper.Grow(new Vector3(-_halfSize.Width, -_halfSize.Height, -_halfSize.Depth), ref minCorner, ref maxCorner);
			Helper.Grow(new Vector3(_halfSize.Width, _halfSize.Height, _halfSize.Depth), ref minCorner, ref maxCorner);
		}

		public override void AddSnapData(SnapData<Vector3> snapData)
		{
			// The six transformed axis ends serve as snap corners.
			snapData.Corners.AddRange(TransformedCorners);
		}

		public override bool Equals(IGeometry other, Tolerances tolerances)
		{
			return other is Ellipsoid ellipsoid && Equals(ellipsoid.Transformation, Transformation)
				&& System.Math.Abs(ellipsoid._halfSize.Width - _halfSize.Width) <= tolerances.DistanceTolerance
				&& System.Math.Abs(ellipsoid._halfSize.Height - _halfSize.Height) <= tolerances.DistanceTolerance
				&& System.Math.Abs(ellipsoid._halfSize.Depth - _halfSize.Depth) <= tolerances.DistanceTolerance;
		}

		public override void FillGeometryHashCode(GeometryValueHash hash)
		{
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_halfSize.Width));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_halfSize.Height));
			hash.ValueHashCodes.AddRange(BitConverter.GetBytes(_halfSize.Depth));
			foreach (Vector3 p in TransformedCorners)
			{
				// Each axis end adds only the weighted sum X1 + 3 X2 + 7 X3, not its three
				// coordinates.
				hash.ValueHashCodes.AddRange(BitConverter.GetBytes(p.X1 + 3 * p.X2 + 7 * p.X3));
			}
		}

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_halfSize, nameof(HalfSize));
			SerializeTransformation(data);
		}

		public new class Activator : Geometry<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new Ellipsoid(Size3.Zero);

			public override void FillProperties(IDeserializationData data, object item)
			{
				var ellipsoid = (Ellipsoid)item;
				// Direct field writes as in Cuboid; a missing half size keeps the zero size from
				// CreateObject.
				ellipsoid._halfSize = data.GetPropertyValue(nameof(HalfSize), ellipsoid._halfSize);
				ellipsoid.DeserializeTransformation(data);
			}
		}
	}
}
