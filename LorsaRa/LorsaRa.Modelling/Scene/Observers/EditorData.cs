using System;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// The values a tool with a state machine offers for typing in: the position of the next point
	/// and the sizes. A value typed in by the user is fixed and wins over the mouse until
	/// <see cref="Reset"/>; the tool writes the values that follow the mouse with the Set methods,
	/// which leave them free.
	/// </summary>
	public class EditorData<V> : NotifyPropertyChange
		where V : struct
	{
		public static readonly IProperty PositionProperty;
		public static readonly IProperty WidthProperty;
		public static readonly IProperty DepthProperty;
		public static readonly IProperty HeightProperty;
		public static readonly IProperty DistanceProperty;
		public static readonly IProperty AngleProperty;
		public static readonly IProperty RadiusProperty;

		V _position;
		double _width;
		double _depth;
		double _height;
		double _distance;
		double _angle;
		double _radius;
		bool _isPositionFixed;
		bool _isWidthFixed;
		bool _isDepthFixed;
		bool _isHeightFixed;
		bool _isDistanceFixed;
		bool _isAngleFixed;
		bool _isRadiusFixed;
		V _lastConfirmedPosition;

		static EditorData()
		{
			PositionProperty = Length(nameof(Position), false);
			WidthProperty = Length(nameof(Width), true);
			DepthProperty = Length(nameof(Depth), true);
			HeightProperty = Length(nameof(Height), true);
			DistanceProperty = Length(nameof(Distance), true);
			RadiusProperty = Length(nameof(Radius), true);
			AngleProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EditorData<V>>(nameof(Angle), true, false, new ResourceValue<string>(nameof(Angle)));
			Metadata.Quality[AngleProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
		}

		static IProperty Length(string name, bool quality)
		{
			IProperty property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<EditorData<V>>(name, true, false, new ResourceValue<string>(name));
			if (quality)
			{
				Metadata.Quality[property.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			}
			return property;
		}

		/// <summary>
		/// Raised when a point is confirmed, with <see cref="Point"/> holding it.
		/// </summary>
		public event EventHandler PointConfirmed;

		#region Values

		public V Position
		{
			get => _position;
			set => SetFixed(nameof(Position), value, ref _position, ref _isPositionFixed);
		}

		public double Width
		{
			get => _width;
			set => SetFixed(nameof(Width), value, ref _width, ref _isWidthFixed);
		}

		public double Depth
		{
			get => _depth;
			set => SetFixed(nameof(Depth), value, ref _depth, ref _isDepthFixed);
		}

		public double Height
		{
			get => _height;
			set => SetFixed(nameof(Height), value, ref _height, ref _isHeightFixed);
		}

		public double Distance
		{
			get => _distance;
			set => SetFixed(nameof(Distance), value, ref _distance, ref _isDistanceFixed);
		}

		public double Angle
		{
			get => _angle;
			set => SetFixed(nameof(Angle), value, ref _angle, ref _isAngleFixed);
		}

		public double Radius
		{
			get => _radius;
			set => SetFixed(nameof(Radius), value, ref _radius, ref _isRadiusFixed);
		}

		public bool IsPositionFixed => _isPositionFixed;

		public bool IsWidthFixed => _isWidthFixed;

		public bool IsDepthFixed => _isDepthFixed;

		public bool IsHeightFixed => _isHeightFixed;

		public bool IsDistanceFixed => _isDistanceFixed;

		public bool IsAngleFixed => _isAngleFixed;

		public bool IsRadiusFixed => _isRadiusFixed;

		/// <summary>
		/// The point confirmed last.
		/// </summary>
		public V Point => _lastConfirmedPosition;

		public V LastConfirmedPosition => _lastConfirmedPosition;

		#endregion

		#region Values following the mouse

		public void SetPosition(V position) => SetValue(nameof(Position), !position.Equals(_position), position, ref _position);

		public void SetWidth(double width) => SetValue(nameof(Width), width != _width, width, ref _width);

		public void SetDepth(double depth) => SetValue(nameof(Depth), depth != _depth, depth, ref _depth);

		public void SetHeight(double height) => SetValue(nameof(Height), height != _height, height, ref _height);

		public void SetDistance(double distance) => SetValue(nameof(Distance), distance != _distance, distance, ref _distance);

		public void SetAngle(double angle) => SetValue(nameof(Angle), angle != _angle, angle, ref _angle);

		public void SetRadius(double radius) => SetValue(nameof(Radius), radius != _radius, radius, ref _radius);

		#endregion

		/// <summary>
		/// Frees all values, so that they follow the mouse again.
		/// </summary>
		public void Reset()
		{
			_isPositionFixed = _isWidthFixed = _isDepthFixed = _isHeightFixed = false;
			_isDistanceFixed = _isAngleFixed = _isRadiusFixed = false;
		}

		/// <summary>
		/// Records <paramref name="point"/> as confirmed and raises <see cref="PointConfirmed"/>.
		/// </summary>
		public void Confirm(V point)
		{
			_lastConfirmedPosition = point;
			PointConfirmed?.Invoke(this, EventArgs.Empty);
		}

		void SetFixed<T>(string name, T value, ref T field, ref bool isFixed)
		{
			// Typing the same value again fixes it too.
			isFixed = true;
			T oldValue = field;
			field = value;
			OnPropertyChanged(name, value, oldValue);
		}
	}
}
