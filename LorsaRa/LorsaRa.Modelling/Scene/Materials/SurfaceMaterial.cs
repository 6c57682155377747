/*
 * Describes how surfaces are drawn: a mode, a fill brush, surface mesh parameters and a wire given
 * as a curve material. The non-generic base lists the editable properties shared by every space.
 * The generic class keeps its fields fixed after construction, gives changed copies from
 * CloneWithChange, compares by Components, and writes and reads the same four names through
 * Serialize and the Activator.
 */
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using System.Collections.Generic;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;

namespace LorsaRa.Modelling.Scene.Materials
{
	/// <summary>
	/// The property definitions of the surface materials of all spaces.
	/// </summary>
	public abstract class SurfaceMaterial : Material
	{
		/// <summary>
		/// Defined on the Vector3 closing, yet listed by AvailableProperties for the materials of
		/// every space.
		/// </summary>
		public static readonly IProperty ModeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SurfaceMaterial<Vector3>>("Mode", false, false, new ResourceValue<string>("SurfaceMode"));
		public static readonly IProperty FillProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SurfaceMaterial<Vector3>>("Fill", false, false, new ResourceValue<string>("Fill"));
		public static readonly IProperty WireProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SurfaceMaterial<Vector3>>("Wire", false, false, new ResourceValue<string>("Wire"));

		/// <summary>
		/// Appends the three surface properties after those of Material, which lists none.
		/// </summary>
		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { ModeProperty, FillProperty, WireProperty });
	}

	/// <summary>
	/// The material of surfaces: what of them is drawn, the brush of their faces and the material
	/// of their wire.
	/// </summary>
	public class SurfaceMaterial<V> : SurfaceMaterial, IMaterial<V>
	{
		SurfaceModes _mode;
		IBrush _fill;
		ISurfaceMeshParameters<V> _meshParameters;
		CurveMaterial<V> _wire;

		/// <summary>
		/// The wire is compared through its own Equals, so two surface materials holding separate
		/// but equal curve materials are equal.
		/// </summary>
		protected override IEnumerable<object> Components => new object[] { _mode, _fill, _meshParameters, _wire };

		/// <summary>
		/// Reached by the Activator and subclasses; the fields stay at their defaults until
		/// FillProperties sets them.
		/// </summary>
		protected SurfaceMaterial()
		{
		}

		/// <summary>
		/// Fill, mesh parameters and wire may be passed as null; the default 2D view mode passes a
		/// black wire together with WireAndFillOnly.
		/// </summary>
		public SurfaceMaterial(SurfaceModes mode, IBrush fill, ISurfaceMeshParameters<V> surfaceMeshParameters = null, CurveMaterial<V> curveMaterial = null)
		{
			_mode = mode;
			_fill = fill;
			_meshParameters = surfaceMeshParameters;
			_wire = curveMaterial;
		}

		public SurfaceModes Mode => _mode;

		public IBrush Fill => _fill;

		IMeshParameters<V> IMaterial<V>.MeshParameters => MeshParameters;

		public ISurfaceMeshParameters<V> MeshParameters => _meshParameters;

		public CurveMaterial<V> Wire => _wire;

		public SurfaceMaterial<V> CloneWithChange(IBrush fill) => CloneWith<SurfaceMaterial<V>>(m => m._fill = fill);

		public SurfaceMaterial<V> CloneWithChange(CurveMaterial<V> wire) => CloneWith<SurfaceMaterial<V>>(m => m._wire = wire);

		/// <summary>
		/// Mode and wire are set together on one copy, so no intermediate material is made.
		/// </summary>
		public SurfaceMaterial<V> CloneWithChange(SurfaceModes mode, CurveMaterial<V> wire) => CloneWith<SurfaceMaterial<V>>(m =>
		{
			m._mode = mode;
			m._wire = wire;
		});

		public SurfaceMaterial<V> CloneWithChange(SurfaceModes mode, CurveMaterial<V> wire, IBrush fill) => CloneWith<SurfaceMaterial<V>>(m =>
		{
			m._mode = mode;
			m._wire = wire;
			m._fill = fill;
		});

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_mode, nameof(Mode));
			data.Add(_fill, nameof(Fill));
			data.Add(_meshParameters, nameof(MeshParameters));
			data.Add(_wire, nameof(Wire));
		}

		public new class Activator : Material.Activator
		{
			public override object CreateObject(IDeserializationData data) => new SurfaceMaterial<V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				var material = (SurfaceMaterial<V>)item;
				// A file without a mode reads as Fill.
				material._mode = data.GetPropertyValue(nameof(Mode), SurfaceModes.Fill);
				material._fill = data.GetPropertyValue<IBrush>(nameof(Fill));
				material._meshParameters = data.GetPropertyValue<ISurfaceMeshParameters<V>>(nameof(MeshParameters));
				material._wire = data.GetPropertyValue<CurveMaterial<V>>(nameof(Wire));
			}
		}
	}
}
