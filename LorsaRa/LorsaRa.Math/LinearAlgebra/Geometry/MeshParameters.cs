using System;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;

namespace LorsaRa.Math.LinearAlgebra.Geometry
{
	/// <summary>
	/// How curves are divided into segments.
	/// </summary>
	public interface IParametricCurveMesher
	{
		/// <summary>
		/// The number of segments of a curve of <paramref name="length"/> that turns by
		/// <paramref name="angle"/> (radians, 0 for a straight one); at least one.
		/// </summary>
		int SegmentsCount(double length, double angle);
	}

	/// <summary>
	/// How surfaces are divided into parts.
	/// </summary>
	public interface IParametricSurfaceMesher<V>
	{
		/// <summary>
		/// The largest size of a part a surface is split into; infinite when surfaces are not
		/// split.
		/// </summary>
		double MaxPartSize { get; }

		/// <summary>
		/// Adds the mesh of the parametric surface to <paramref name="mesh"/>: a grid of
		/// <see cref="IParametricSurface{V}.UCount"/> by <see cref="IParametricSurface{V}.VCount"/>
		/// cells.
		/// </summary>
		void Mesh(IParametricSurface<V> surface, IMesh<V> mesh, ISurfaceMeshParameters<V> parameters);
	}

	/// <summary>
	/// How a geometry is meshed.
	/// </summary>
	public interface IMeshParameters<V>
	{
		GeometryValueHash ValueHash { get; }
	}

	/// <summary>
	/// How a curve (or the outline of a surface) is meshed into polylines.
	/// </summary>
	public interface ICurveMeshParameters<V> : IMeshParameters<V>
	{
		IParametricCurveMesher CurveMesher { get; }

		ChannelSetDeclaration<V> RequiredCurveChannels { get; }
	}

	/// <summary>
	/// How a surface is meshed into polygons or triangles (and its outline into polylines).
	/// </summary>
	public interface ISurfaceMeshParameters<V> : ICurveMeshParameters<V>
	{
		IParametricSurfaceMesher<V> SurfaceMesher { get; }

		ChannelSetDeclaration<V> RequiredSurfaceChannels { get; }
	}

	/// <summary>
	/// The base of the mesh parameters.
	/// </summary>
	public abstract class MeshParameters<V> : IMeshParameters<V>
	{
		/// <summary>
		/// The fewest segments a closed curve or a parametric direction is divided into; the application may raise it.
		/// </summary>
		public static int MinMeshStep { get; set; } = 3;

		GeometryValueHash _valueHash;

		/// <summary>
		/// The values of the parameters, for keys of cached meshes.
		/// </summary>
		public GeometryValueHash ValueHash
		{
			get
			{
				if (_valueHash == null)
				{
					var hash = new GeometryValueHash(GetType());
					foreach (char c in ToString())
					{
						hash.ValueHashCodes.AddRange(BitConverter.GetBytes(c));
					}
					_valueHash = hash;
				}
				return _valueHash;
			}
		}
	}

	/// <summary>
	/// The parameters of meshing curves.
	/// </summary>
	public class CurveMeshParameters<V> : MeshParameters<V>, ICurveMeshParameters<V>
	{
		public CurveMeshParameters(IParametricCurveMesher curveMesher, ChannelSetDeclaration<V> requiredCurveChannels, double descriptorsEffectiveMaximumPrice = 100.0)
		{
			CurveMesher = curveMesher;
			RequiredCurveChannels = requiredCurveChannels ?? new ChannelSetDeclaration<V>(CommonChannels<V>.Position);
			DescriptorsEffectiveMaximumPrice = descriptorsEffectiveMaximumPrice;
		}

		public CurveMeshParameters(IParametricCurveMesher curveMesher, double descriptorsEffectiveMaximumPrice = 100.0)
			: this(curveMesher, null, descriptorsEffectiveMaximumPrice)
		{
		}

		public IParametricCurveMesher CurveMesher { get; }

		public ChannelSetDeclaration<V> RequiredCurveChannels { get; }

		/// <summary>
		/// The limit of the cost of the vertex data the mesh is drawn with.
		/// </summary>
		public double DescriptorsEffectiveMaximumPrice { get; }

		public override string ToString() => CurveMesher + "; " + RequiredCurveChannels + "; " + DescriptorsEffectiveMaximumPrice;
	}

	/// <summary>
	/// The parameters of meshing surfaces (and their outlines).
	/// </summary>
	public class SurfaceMeshParameters<V> : CurveMeshParameters<V>, ISurfaceMeshParameters<V>
	{
		public SurfaceMeshParameters(IParametricCurveMesher curveMesher, IParametricSurfaceMesher<V> surfaceMesher, ChannelSetDeclaration<V> requiredCurveChannels, ChannelSetDeclaration<V> requiredSurfaceChannels, double descriptorsEffectiveMaximumPrice = 100.0)
			: base(curveMesher, requiredCurveChannels, descriptorsEffectiveMaximumPrice)
		{
			SurfaceMesher = surfaceMesher;
			RequiredSurfaceChannels = requiredSurfaceChannels ?? new ChannelSetDeclaration<V>(CommonChannels<V>.Position);
		}

		public SurfaceMeshParameters(IParametricCurveMesher curveMesher, IParametricSurfaceMesher<V> surfaceMesher, double descriptorsEffectiveMaximumPrice = 100.0)
			: this(curveMesher, surfaceMesher, null, null, descriptorsEffectiveMaximumPrice)
		{
		}

		public IParametricSurfaceMesher<V> SurfaceMesher { get; }

		public ChannelSetDeclaration<V> RequiredSurfaceChannels { get; }

		public override string ToString() => base.ToString() + "; " + SurfaceMesher + "; " + RequiredSurfaceChannels;
	}

	/// <summary>
	/// How a <see cref="D3.SimpleMesher"/> divides curves.
	/// </summary>
	public enum MeshingMethod
	{
		/// <summary>A closed curve gets MeshStep segments; surfaces are not split.</summary>
		NoSubdivision,
		/// <summary>A closed curve gets the fixed count of segments, surfaces are not split.</summary>
		FixedCount,
	}

	/// <summary>
	/// Meshes parametric surfaces into a uniform grid of cells of about <see cref="Step"/>; with
	/// <see cref="ForceSplit"/> planar surfaces are split into such cells too.
	/// </summary>
	public class UniformParametricSurfaceMesher<V> : IParametricSurfaceMesher<V>
	{
		public UniformParametricSurfaceMesher(double step, bool forceSplit = false)
		{
			Step = step > 0 ? step : 1.0;
			ForceSplit = forceSplit;
		}

		public double Step { get; }

		public bool ForceSplit { get; }

		public double MaxPartSize => ForceSplit ? Step : double.PositiveInfinity;

		public void Mesh(IParametricSurface<V> surface, IMesh<V> mesh, ISurfaceMeshParameters<V> parameters)
		{
			ParametricSurfaceMesher.Mesh(surface, mesh, parameters, surface.UCount(Step, ForceSplit), surface.VCount(Step, ForceSplit));
		}

		public override string ToString() => "Uniform " + Step + (ForceSplit ? " split" : string.Empty);
	}

	/// <summary>
	/// The parameters of <c>Optimize</c> of meshes: which repairs are made and the tolerances.
	/// </summary>
	public class SurfaceMeshOptimizationParameters : MeshOptimizationParameters
	{
		public SurfaceMeshOptimizationParameters(bool degenerate, bool duplicates, Tolerances tolerances, bool joinCoplanar)
			: base(degenerate, duplicates, tolerances)
		{
			JoinCoplanar = joinCoplanar;
		}

		/// <summary>
		/// Neighbouring polygons in one plane (within the angle tolerance) are joined.
		/// </summary>
		public bool JoinCoplanar { get; }
	}
}

namespace LorsaRa.Math.Geometry
{
	/// <summary>
	/// The parameters of <c>Optimize</c> of meshes: degenerate parts (fewer than three distinct
	/// points, no area) are removed, duplicate points (closer than the distance tolerance) merged.
	/// </summary>
	public class MeshOptimizationParameters
	{
		public MeshOptimizationParameters(bool degenerate, bool duplicates, Tolerances tolerances)
		{
			Degenerate = degenerate;
			Duplicates = duplicates;
			Tolerances = tolerances ?? new Tolerances(1e-6);
		}

		public bool Degenerate { get; }

		public bool Duplicates { get; }

		public Tolerances Tolerances { get; }
	}
}
