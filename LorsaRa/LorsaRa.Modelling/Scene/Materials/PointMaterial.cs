using System.Collections.Generic;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Materials;

namespace LorsaRa.Modelling.Scene.Materials
{
	/// <summary>
	/// The material of points: the size and shape of their mark and its brush.
	/// </summary>
	public class PointMaterial<V> : Material, IMaterial<V>
	{
		/// <summary>
		/// The shapes of the point marks.
		/// </summary>
		public static class Shapes
		{
			public const int Square = 0;
			public const int Circle = 1;
			public const int Boxed = 2;
		}

		double _size;
		int _shape;
		IBrush _fill;

		protected override IEnumerable<object> Components => new object[] { _size, _shape, _fill };

		public PointMaterial()
			: this(1.0, Shapes.Square, null)
		{
		}

		public PointMaterial(double size, int shape, IBrush fill)
		{
			_size = size;
			_shape = shape;
			_fill = fill;
		}

		public double Size => _size;

		public int Shape => _shape;

		public IBrush Fill => _fill;

		IMeshParameters<V> IMaterial<V>.MeshParameters => null;

		public PointMaterial<V> CloneWithChange(double size) => CloneWith<PointMaterial<V>>(m => m._size = size);

		public override void Serialize(ISerializationData data)
		{
			data.AddValueType(_size, nameof(Size));
			data.AddValueType(_shape, nameof(Shape));
			data.Add(_fill, nameof(Fill));
		}

		public new class Activator : Material.Activator
		{
			public override object CreateObject(IDeserializationData data) => new PointMaterial<V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				var material = (PointMaterial<V>)item;
				material._size = data.GetPropertyValue(nameof(Size), 1.0);
				material._shape = data.GetPropertyValue(nameof(Shape), Shapes.Square);
				material._fill = data.GetPropertyValue<IBrush>(nameof(Fill));
			}
		}
	}
}
