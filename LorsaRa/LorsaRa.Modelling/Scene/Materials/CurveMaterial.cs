/*
 * Holds the thickness, brush, dash style and mesh parameters of curves and keeps them fixed once
 * made. Changes come back as copies through CloneWith, equality and hashing go by the four
 * Components, and Serialize and the Activator write and read the same four names.
 */
using System.Collections.Generic;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;

namespace LorsaRa.Modelling.Scene.Materials
{
	/// <summary>
	/// The material of curves: their thickness, brush and dash pattern.
	/// </summary>
	public class CurveMaterial<V> : Material, IMaterial<V>
	{
		double _thickness;
		IBrush _brush;
		CurveDashStyle _dashStyle;
		ICurveMeshParameters<V> _meshParameters;

		/// <summary>
		/// Order counts: Material compares two curve materials with SequenceEqual over this array,
		/// so both sides list thickness, brush, dash style and mesh parameters in the same order.
		/// </summary>
		protected override IEnumerable<object> Components => new object[] { _thickness, _brush, _dashStyle, _meshParameters };

		/// <summary>
		/// Left bare for the Activator, which fills every field after CreateObject.
		/// </summary>
		protected CurveMaterial()
		{
		}

		/// <param name="dashStyle">Null draws solid curves.</param>
		public CurveMaterial(double thickness, IBrush brush, CurveDashStyle dashStyle = null, ICurveMeshParameters<V> meshParameters = null)
		{
			_thickness = thickness;
			_brush = brush;
			// A null dash style becomes Solid here, in CloneWithChange and when read, so a
			// material built, changed or read this way holds Solid rather than null.
			_dashStyle = dashStyle ?? CurveDashStyles.Solid;
			_meshParameters = meshParameters;
		}

		public double Thickness => _thickness;

		public IBrush Brush => _brush;

		public CurveDashStyle DashStyle => _dashStyle;

		IMeshParameters<V> IMaterial<V>.MeshParameters => MeshParameters;

		public ICurveMeshParameters<V> MeshParameters => _meshParameters;

		/// <summary>
		/// Each CloneWithChange leaves this material unchanged and sets the field on the copy that
		/// Clone returns.
		/// </summary>
		public CurveMaterial<V> CloneWithChange(double thickness) => CloneWith<CurveMaterial<V>>(m => m._thickness = thickness);

		public CurveMaterial<V> CloneWithChange(IBrush brush) => CloneWith<CurveMaterial<V>>(m => m._brush = brush);

		public CurveMaterial<V> CloneWithChange(CurveDashStyle dashStyle, double thickness) => CloneWith<CurveMaterial<V>>(m =>
		{
			m._dashStyle = dashStyle ?? CurveDashStyles.Solid;
			m._thickness = thickness;
		});

		public CurveMaterial<V> CloneWithChange(CurveDashStyle dashStyle, double thickness, IBrush brush) => CloneWith<CurveMaterial<V>>(m =>
		{
			m._dashStyle = dashStyle ?? CurveDashStyles.Solid;
			m._thickness = thickness;
			m._brush = brush;
		});

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_thickness, nameof(Thickness));
			data.Add(_brush, nameof(Brush));
			data.Add(_dashStyle, nameof(DashStyle));
			data.Add(_meshParameters, nameof(MeshParameters));
		}

		public new class Activator : Material.Activator
		{
			public override object CreateObject(IDeserializationData data) => new CurveMaterial<V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				var material = (CurveMaterial<V>)item;
				// A file without a thickness reads as 1.0.
				material._thickness = data.GetPropertyValue(nameof(Thickness), 1.0);
				material._brush = data.GetPropertyValue<IBrush>(nameof(Brush));
				material._dashStyle = data.GetPropertyValue<CurveDashStyle>(nameof(DashStyle)) ?? CurveDashStyles.Solid;
				material._meshParameters = data.GetPropertyValue<ICurveMeshParameters<V>>(nameof(MeshParameters));
			}
		}
	}
}
