using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;

namespace LorsaRa.Modelling.Scene.Nodes.Factories
{
	/// <summary>
	/// A layout of copies of the template whose copies are turned by <see cref="ItemRotation"/>
	/// before they are put in place.
	/// </summary>
	public abstract class LayoutNodeFactory<V> : SceneNodeFactory<V>
		where V : struct
	{
		ITransformation<V, double> _itemRotation;

		/// <summary>
		/// The turn of each copy about its own origin; null for none.
		/// </summary>
		public ITransformation<V, double> ItemRotation
		{
			get => _itemRotation;
			set => SetValue(nameof(ItemRotation), !Equals(value, _itemRotation), value, ref _itemRotation);
		}

		/// <summary>
		/// The places of the copies in the space of the node.
		/// </summary>
		protected abstract IEnumerable<V> Positions();

		/// <summary>
		/// The names of the properties a change of which changes the layout.
		/// </summary>
		protected abstract bool IsLayoutProperty(string propertyName);

		protected override void DoRegenerate()
		{
			var context = new SceneNodeCloningContext(false, false);
			foreach (var position in Positions())
			{
				var child = CloneTemplate(context);
				var translation = LorsaRa.Modelling.Scene.Helper.Translation(position);
				child.Transformation = _itemRotation == null ? translation : _itemRotation.Append(translation);
				Children.Add(child);
			}
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (propertyName == nameof(ItemRotation) || IsLayoutProperty(propertyName))
			{
				Regenerate();
			}
		}

		internal static IProperty Property<T>(string name)
		{
			IProperty property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<T>(name, true, false, new ResourceValue<string>(name));
			LorsaRa.Common.Metadata.Group[property.Metadata] = new ResourceValue<string>("Group_GridNodeFactoryProperties");
			return property;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			if (_itemRotation != null)
			{
				data.Add(_itemRotation, nameof(ItemRotation));
			}
		}

		public new abstract class Activator : SceneNodeFactory<V>.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				((LayoutNodeFactory<V>)item)._itemRotation = data.GetPropertyValue<ITransformation<V, double>>(nameof(ItemRotation));
			}
		}
	}

	/// <summary>
	/// Copies of the template on <see cref="WidthCount"/> circles about the origin of the node
	/// (in its X1, X3 plane), the first <see cref="InnerPadding"/> from the origin and the next
	/// ones <see cref="WidthStep"/> further each; on each circle a copy every
	/// <see cref="AngleStep"/>. A circle of radius zero holds one copy.
	/// </summary>
	public class CircularNodeFactory<V> : LayoutNodeFactory<V>
		where V : struct
	{
		public static readonly IProperty WidthCountProperty = Property<CircularNodeFactory<V>>(nameof(WidthCount));
		public static readonly IProperty WidthStepProperty = Property<CircularNodeFactory<V>>(nameof(WidthStep));
		public static readonly IProperty AngleStepProperty = Property<CircularNodeFactory<V>>(nameof(AngleStep));
		public static readonly IProperty InnerPaddingProperty = Property<CircularNodeFactory<V>>(nameof(InnerPadding));
		public static readonly IProperty ItemRotationProperty = Property<CircularNodeFactory<V>>(nameof(ItemRotation));

		int _widthCount = 1;
		double _widthStep = 1;
		double _angleStep = System.Math.PI / 6;
		double _innerPadding;

		/// <summary>
		/// The number of circles.
		/// </summary>
		public int WidthCount
		{
			get => _widthCount;
			set => SetValue(nameof(WidthCount), value != _widthCount, value, ref _widthCount);
		}

		/// <summary>
		/// The distance between the circles.
		/// </summary>
		public double WidthStep
		{
			get => _widthStep;
			set => SetValue(nameof(WidthStep), value != _widthStep, value, ref _widthStep);
		}

		/// <summary>
		/// The angle between the copies on a circle, in radians.
		/// </summary>
		public double AngleStep
		{
			get => _angleStep;
			set => SetValue(nameof(AngleStep), value != _angleStep, value, ref _angleStep);
		}

		/// <summary>
		/// The radius of the first circle.
		/// </summary>
		public double InnerPadding
		{
			get => _innerPadding;
			set => SetValue(nameof(InnerPadding), value != _innerPadding, value, ref _innerPadding);
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[]
		{
			WidthCountProperty, WidthStepProperty, AngleStepProperty, InnerPaddingProperty, ItemRotationProperty,
		});

		protected override bool IsLayoutProperty(string propertyName)
		{
			return propertyName == nameof(WidthCount) || propertyName == nameof(WidthStep) || propertyName == nameof(AngleStep) || propertyName == nameof(InnerPadding);
		}

		protected override IEnumerable<V> Positions()
		{
			// Whole turns split into equal angles no bigger than the angle step.
			int perCircle = _angleStep > 0 ? System.Math.Max(1, (int)System.Math.Ceiling(2 * System.Math.PI / _angleStep - 1e-9)) : 1;
			for (int i = 0; i < _widthCount; i++)
			{
				double radius = _innerPadding + i * _widthStep;
				if (radius <= 1e-12)
				{
					yield return VectorOps.InPlane<V>(0, 0);
					continue;
				}
				for (int k = 0; k < perCircle; k++)
				{
					double angle = k * 2 * System.Math.PI / perCircle;
					yield return VectorOps.InPlane<V>(radius * System.Math.Cos(angle), -radius * System.Math.Sin(angle));
				}
			}
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_widthCount, nameof(WidthCount));
			data.AddValueType(_widthStep, nameof(WidthStep));
			data.AddValueType(_angleStep, nameof(AngleStep));
			data.AddValueType(_innerPadding, nameof(InnerPadding));
		}

		public new abstract class Activator : LayoutNodeFactory<V>.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var factory = (CircularNodeFactory<V>)item;
				factory._widthCount = data.GetPropertyValue(nameof(WidthCount), 1);
				factory._widthStep = data.GetPropertyValue(nameof(WidthStep), 1.0);
				factory._angleStep = data.GetPropertyValue(nameof(AngleStep), System.Math.PI / 6);
				factory._innerPadding = data.GetPropertyValue(nameof(InnerPadding), 0.0);
			}
		}
	}

	/// <summary>
	/// Copies of the template along <see cref="Points"/>: the first <see cref="Offset"/> from the
	/// first point, the next ones <see cref="Step"/> further each, measured along the polyline.
	/// </summary>
	public class PolylineNodeFactory<V> : LayoutNodeFactory<V>
		where V : struct
	{
		public static readonly IProperty StepProperty = Property<PolylineNodeFactory<V>>(nameof(Step));
		public static readonly IProperty OffsetProperty = Property<PolylineNodeFactory<V>>(nameof(Offset));
		public static readonly IProperty PointsProperty = Property<PolylineNodeFactory<V>>(nameof(Points));
		public static readonly IProperty ItemRotationProperty = Property<PolylineNodeFactory<V>>(nameof(ItemRotation));

		double _step = 1;
		double _offset;
		readonly NotifyChangeList<V> _points = new NotifyChangeList<V>();

		public PolylineNodeFactory()
		{
			RegisterSubChange(true, _points, nameof(Points));
		}

		public double Step
		{
			get => _step;
			set => SetValue(nameof(Step), value != _step, value, ref _step);
		}

		public double Offset
		{
			get => _offset;
			set => SetValue(nameof(Offset), value != _offset, value, ref _offset);
		}

		/// <summary>
		/// The points of the polyline in the space of the node.
		/// </summary>
		public NotifyChangeList<V> Points => _points;

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[]
		{
			StepProperty, OffsetProperty, PointsProperty, ItemRotationProperty,
		});

		protected override bool IsLayoutProperty(string propertyName)
		{
			return propertyName == nameof(Step) || propertyName == nameof(Offset) || propertyName == nameof(Points) || propertyName.StartsWith(nameof(Points) + ".");
		}

		protected override IEnumerable<V> Positions()
		{
			if (_points.Count == 0)
			{
				yield break;
			}
			double next = System.Math.Max(0, _offset);
			double walked = 0;
			for (int i = 0; i + 1 < _points.Count; i++)
			{
				double length = VectorOps.Distance(_points[i], _points[i + 1]);
				while (next <= walked + length + 1e-9)
				{
					double t = length > 0 ? (next - walked) / length : 0;
					yield return VectorOps.Combine(_points[i], 1 - t, _points[i + 1], t);
					if (_step <= 0)
					{
						yield break;
					}
					next += _step;
				}
				walked += length;
			}
			if (_points.Count == 1 && next == 0)
			{
				yield return _points[0];
			}
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_step, nameof(Step));
			data.AddValueType(_offset, nameof(Offset));
			data.Add(_points.ToArray(), nameof(Points));
		}

		public new abstract class Activator : LayoutNodeFactory<V>.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var factory = (PolylineNodeFactory<V>)item;
				factory._step = data.GetPropertyValue(nameof(Step), 1.0);
				factory._offset = data.GetPropertyValue(nameof(Offset), 0.0);
				var points = data.GetPropertyValue<V[]>(nameof(Points));
				if (points != null)
				{
					factory._points.AddRange(points);
				}
			}
		}
	}

	/// <summary>
	/// Copies of the template on the border of an ellipse of <see cref="Width"/> and
	/// <see cref="Height"/> about the origin of the node (in its X1, X3 plane), from
	/// <see cref="StartAngle"/> to <see cref="EndAngle"/>, one every <see cref="Step"/> (an angle).
	/// </summary>
	public class EllipseBorderNodeFactory<V> : LayoutNodeFactory<V>
		where V : struct
	{
		public static readonly IProperty StepProperty = Property<EllipseBorderNodeFactory<V>>(nameof(Step));
		public static readonly IProperty StartAngleProperty = Property<EllipseBorderNodeFactory<V>>(nameof(StartAngle));
		public static readonly IProperty EndAngleProperty = Property<EllipseBorderNodeFactory<V>>(nameof(EndAngle));
		public static readonly IProperty WidthProperty = Property<EllipseBorderNodeFactory<V>>(nameof(Width));
		public static readonly IProperty HeightProperty = Property<EllipseBorderNodeFactory<V>>(nameof(Height));
		public static readonly IProperty ItemRotationProperty = Property<EllipseBorderNodeFactory<V>>(nameof(ItemRotation));

		double _step = System.Math.PI / 6;
		double _startAngle;
		double _endAngle = 2 * System.Math.PI;
		double _width = 1;
		double _height = 1;

		public double Step
		{
			get => _step;
			set => SetValue(nameof(Step), value != _step, value, ref _step);
		}

		public double StartAngle
		{
			get => _startAngle;
			set => SetValue(nameof(StartAngle), value != _startAngle, value, ref _startAngle);
		}

		public double EndAngle
		{
			get => _endAngle;
			set => SetValue(nameof(EndAngle), value != _endAngle, value, ref _endAngle);
		}

		public double Width
		{
			get => _width;
			set => SetValue(nameof(Width), value != _width, value, ref _width);
		}

		public double Height
		{
			get => _height;
			set => SetValue(nameof(Height), value != _height, value, ref _height);
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[]
		{
			StepProperty, StartAngleProperty, EndAngleProperty, WidthProperty, HeightProperty, ItemRotationProperty,
		});

		protected override bool IsLayoutProperty(string propertyName)
		{
			return propertyName == nameof(Step) || propertyName == nameof(StartAngle) || propertyName == nameof(EndAngle)
				|| propertyName == nameof(Width) || propertyName == nameof(Height);
		}

		protected override IEnumerable<V> Positions()
		{
			// A whole turn does not repeat its first copy at its end.
			bool wholeTurn = System.Math.Abs(_endAngle - _startAngle) >= 2 * System.Math.PI - 1e-9;
			for (double angle = _startAngle; _step > 0 && (wholeTurn ? angle < _startAngle + 2 * System.Math.PI - 1e-9 : angle <= _endAngle + 1e-9); angle += _step)
			{
				yield return VectorOps.InPlane<V>(_width / 2 * System.Math.Cos(angle), -_height / 2 * System.Math.Sin(angle));
			}
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_step, nameof(Step));
			data.AddValueType(_startAngle, nameof(StartAngle));
			data.AddValueType(_endAngle, nameof(EndAngle));
			data.AddValueType(_width, nameof(Width));
			data.AddValueType(_height, nameof(Height));
		}

		public new abstract class Activator : LayoutNodeFactory<V>.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var factory = (EllipseBorderNodeFactory<V>)item;
				factory._step = data.GetPropertyValue(nameof(Step), System.Math.PI / 6);
				factory._startAngle = data.GetPropertyValue(nameof(StartAngle), 0.0);
				factory._endAngle = data.GetPropertyValue(nameof(EndAngle), 2 * System.Math.PI);
				factory._width = data.GetPropertyValue(nameof(Width), 1.0);
				factory._height = data.GetPropertyValue(nameof(Height), 1.0);
			}
		}
	}

	/// <summary>
	/// <see cref="Count"/> copies of the template <see cref="Step"/> apart along
	/// <see cref="Direction"/> from the origin of the node.
	/// </summary>
	public class LineNodeFactory<V> : LayoutNodeFactory<V>
		where V : struct
	{
		int _count = 1;
		double _step = 1;
		V _direction;

		public int Count
		{
			get => _count;
			set => SetValue(nameof(Count), value != _count, value, ref _count);
		}

		public double Step
		{
			get => _step;
			set => SetValue(nameof(Step), value != _step, value, ref _step);
		}

		public V Direction
		{
			get => _direction;
			set => SetValue(nameof(Direction), !value.Equals(_direction), value, ref _direction);
		}

		protected override bool IsLayoutProperty(string propertyName)
		{
			return propertyName == nameof(Count) || propertyName == nameof(Step) || propertyName == nameof(Direction);
		}

		protected override IEnumerable<V> Positions()
		{
			for (int i = 0; i < _count; i++)
			{
				yield return VectorOps.Combine(_direction, i * _step, _direction, 0);
			}
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_count, nameof(Count));
			data.AddValueType(_step, nameof(Step));
			data.AddValueType(_direction, nameof(Direction));
		}

		public new abstract class Activator : LayoutNodeFactory<V>.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var factory = (LineNodeFactory<V>)item;
				factory._count = data.GetPropertyValue(nameof(Count), 1);
				factory._step = data.GetPropertyValue(nameof(Step), 1.0);
				factory._direction = data.GetPropertyValue(nameof(Direction), factory._direction);
			}
		}
	}
}

namespace LorsaRa.Modelling.Scene.Nodes.Factories.D3
{
	/// <summary>
	/// Copies of a node of the space on circles.
	/// </summary>
	public class CircularNodeFactory : CircularNodeFactory<Vector3>
	{
		public new class Activator : CircularNodeFactory<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new CircularNodeFactory();
		}
	}

	/// <summary>
	/// Copies of a node of the space along a polyline.
	/// </summary>
	public class PolylineNodeFactory : PolylineNodeFactory<Vector3>
	{
		Polyline _polyline;

		/// <summary>
		/// The polyline of the points (sharing them); null while there are none.
		/// </summary>
		public Polyline Polyline => Points.Count == 0 ? null : _polyline ??= new Polyline(Points);

		public new class Activator : PolylineNodeFactory<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new PolylineNodeFactory();
		}
	}

	/// <summary>
	/// Copies of a node of the space on the border of an ellipse.
	/// </summary>
	public class EllipseBorderNodeFactory : EllipseBorderNodeFactory<Vector3>
	{
		public new class Activator : EllipseBorderNodeFactory<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new EllipseBorderNodeFactory();
		}
	}
}
