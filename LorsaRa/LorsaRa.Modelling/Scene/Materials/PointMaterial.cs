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
		public enum Shapes
		{
			Square = 0,
			Circle = 1,
			Boxed = 2,
			Cross = 3,
		}

		double _size;
		Shapes _shape;
		IBrush _fill;

		protected override IEnumerable<object> Components => new object[] { _size, _shape, _fill };

		public PointMaterial()
			: this(1.0, Shapes.Square, null)
		{
		}

		/// <param name="shape">The number of a value of <see cref="Shapes"/>.</param>
		public PointMaterial(double size, int shape, IBrush fill)
			: this(size, (Shapes)shape, fill)
		{
		}

		public PointMaterial(double size, Shapes shape, IBrush fill)
		{
			_size = size;
			_shape = shape;
			_fill = fill;
		}

		// Set only where the material is made (object initializers): a material in use is not changed.
		public double Size
		{
			get => _size;
			init => _size = value;
		}

		public Shapes Shape
		{
			get => _shape;
			init => _shape = value;
		}

		public IBrush Fill
		{
			get => _fill;
			init => _fill = value;
		}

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
