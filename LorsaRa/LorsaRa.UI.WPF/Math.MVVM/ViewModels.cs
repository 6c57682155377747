/*
 * Exposes vectors, sizes and a 3D transformation as separate double components that can be edited
 * one by one. Each component is tagged as a length in metres, except the transformation's angles,
 * which are radians shown in degrees. Each view model keeps copies of its model's components.
 * Setting a component builds a whole new model value from all the copies. A model change copies
 * its components back while _synchronizing is set, so the model is not rebuilt once per component.
 * The Length helper is shared by these classes to attach the metre quality and a display name to a
 * property.
 */
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Math.MVVM
{
	/// <summary>
	/// Edits a <see cref="Vector3"/> (a position in metres) by its three components.
	/// </summary>
	public class Vector3ViewModel : SimpleViewModelBase<Vector3>
	{
		/// <summary>
		/// Registers each component property under the axis letter as its display name; Length
		/// looks the property up and tags it with metres.
		/// </summary>
		public static readonly IProperty X1IProperty = Length<Vector3ViewModel>(nameof(X1), "X");
		public static readonly IProperty X2IProperty = Length<Vector3ViewModel>(nameof(X2), "Y");
		public static readonly IProperty X3IProperty = Length<Vector3ViewModel>(nameof(X3), "Z");

		private double _x1;
		private double _x2;
		private double _x3;
		/// <summary>
		/// True only while OnModelChanged copies the model into the components; the setters then
		/// store and announce the value but do not rebuild Model.
		/// </summary>
		private bool _synchronizing;

		public double X1
		{
			get => _x1;
			// The model is rebuilt only when SetValue returns true and no synchronization is under
			// way. With components (1, 2, 3), setting X1 to 5 builds Model (5, 2, 3) from the
			// stored copies of X2 and X3.
			set { if (SetValue(nameof(X1), _x1 != value, value, ref _x1) && !_synchronizing) Model = new Vector3(_x1, _x2, _x3); }
		}

		public double X2
		{
			get => _x2;
			set { if (SetValue(nameof(X2), _x2 != value, value, ref _x2) && !_synchronizing) Model = new Vector3(_x1, _x2, _x3); }
		}

		public double X3
		{
			get => _x3;
			set { if (SetValue(nameof(X3), _x3 != value, value, ref _x3) && !_synchronizing) Model = new Vector3(_x1, _x2, _x3); }
		}

		protected override void OnModelChanged(Vector3 newValue, Vector3 oldValue)
		{
			// The base handling runs before the components are overwritten.
			base.OnModelChanged(newValue, oldValue);
			// The components follow the model without writing it back part by part.
			_synchronizing = true;
			// Without the flag, each assignment would rebuild Model from partly updated
			// components. Moving from (1, 2, 3) to (4, 5, 6), the first assignment would briefly
			// set Model to (4, 2, 3).
			X1 = newValue.X1;
			X2 = newValue.X2;
			X3 = newValue.X3;
			_synchronizing = false;
		}

		/// <summary>
		/// Internal so the other view models here can share it. It finds the property of T called
		/// name, sets its quality to Base.Meter and its display name, and returns it.
		/// </summary>
		internal static IProperty Length<T>(string name, string displayName)
		{
			var property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<T>(name);
			Metadata.Quality[property.Metadata] = Base.Meter;
			Metadata.Name[property.Metadata] = displayName;
			return property;
		}
	}

	/// <summary>
	/// Edits a <see cref="Vector2"/> (a position in metres) by its two components.
	/// </summary>
	public class Vector2ViewModel : SimpleViewModelBase<Vector2>
	{
		/// <summary>
		/// Passes this class as T, so the metadata belongs to Vector2ViewModel's own properties,
		/// not to Vector3ViewModel's.
		/// </summary>
		public static readonly IProperty X1IProperty = Vector3ViewModel.Length<Vector2ViewModel>(nameof(X1), "X");
		public static readonly IProperty X2IProperty = Vector3ViewModel.Length<Vector2ViewModel>(nameof(X2), "Y");

		private double _x1;
		private double _x2;
		private bool _synchronizing;

		public double X1
		{
			get => _x1;
			// Rebuilds from both stored copies: over (1, 2), setting X1 to 3 gives Model (3, 2).
			set { if (SetValue(nameof(X1), _x1 != value, value, ref _x1) && !_synchronizing) Model = new Vector2(_x1, _x2); }
		}

		public double X2
		{
			get => _x2;
			set { if (SetValue(nameof(X2), _x2 != value, value, ref _x2) && !_synchronizing) Model = new Vector2(_x1, _x2); }
		}

		protected override void OnModelChanged(Vector2 newValue, Vector2 oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			// Same guard as in Vector3ViewModel, so copying the two components does not rebuild
			// the model in between.
			_synchronizing = true;
			X1 = newValue.X1;
			X2 = newValue.X2;
			_synchronizing = false;
		}
	}

	/// <summary>
	/// Edits a <see cref="Size2"/> in metres.
	/// </summary>
	public class Size2ViewModel : SimpleViewModelBase<Size2>
	{
		/// <summary>
		/// The display names are the property names themselves, Width and Height.
		/// </summary>
		public static readonly IProperty WidthIProperty = Vector3ViewModel.Length<Size2ViewModel>(nameof(Width), nameof(Width));
		public static readonly IProperty HeightIProperty = Vector3ViewModel.Length<Size2ViewModel>(nameof(Height), nameof(Height));

		private double _width;
		private double _height;
		private bool _synchronizing;

		public double Width
		{
			get => _width;
			// Over (2, 3), setting Width to 4 gives Size2(4, 3).
			set { if (SetValue(nameof(Width), _width != value, value, ref _width) && !_synchronizing) Model = new Size2(_width, _height); }
		}

		public double Height
		{
			get => _height;
			set { if (SetValue(nameof(Height), _height != value, value, ref _height) && !_synchronizing) Model = new Size2(_width, _height); }
		}

		protected override void OnModelChanged(Size2 newValue, Size2 oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			// The components follow the model without writing it back part by part.
			_synchronizing = true;
			Width = newValue.Width;
			Height = newValue.Height;
			_synchronizing = false;
		}
	}

	/// <summary>
	/// Edits a <see cref="Size3"/> in metres.
	/// </summary>
	public class Size3ViewModel : SimpleViewModelBase<Size3>
	{
		/// <summary>
		/// Like Size2ViewModel, with Depth added as a third length in metres.
		/// </summary>
		public static readonly IProperty WidthIProperty = Vector3ViewModel.Length<Size3ViewModel>(nameof(Width), nameof(Width));
		public static readonly IProperty HeightIProperty = Vector3ViewModel.Length<Size3ViewModel>(nameof(Height), nameof(Height));
		public static readonly IProperty DepthIProperty = Vector3ViewModel.Length<Size3ViewModel>(nameof(Depth), nameof(Depth));

		private double _width;
		private double _height;
		private double _depth;
		private bool _synchronizing;

		public double Width
		{
			get => _width;
			// Over (1, 1, 1), setting Depth to 2 gives Size3(1, 1, 2).
			set { if (SetValue(nameof(Width), _width != value, value, ref _width) && !_synchronizing) Model = new Size3(_width, _height, _depth); }
		}

		public double Height
		{
			get => _height;
			set { if (SetValue(nameof(Height), _height != value, value, ref _height) && !_synchronizing) Model = new Size3(_width, _height, _depth); }
		}

		public double Depth
		{
			get => _depth;
			set { if (SetValue(nameof(Depth), _depth != value, value, ref _depth) && !_synchronizing) Model = new Size3(_width, _height, _depth); }
		}

		protected override void OnModelChanged(Size3 newValue, Size3 oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			// The components follow the model without writing it back part by part.
			_synchronizing = true;
			Width = newValue.Width;
			Height = newValue.Height;
			Depth = newValue.Depth;
			_synchronizing = false;
		}
	}

	/// <summary>
	/// Edits a <see cref="TransformationD3"/> by its offset (metres) and rotation angles (stored in
	/// radians, shown in degrees); the scale is kept.
	/// </summary>
	public class TransformationD3ViewModel : SimpleViewModelBase<TransformationD3>
	{
		/// <summary>
		/// The offset components are lengths in metres, shown as X, Y and Z.
		/// </summary>
		public static readonly IProperty OffsetX1IProperty = Vector3ViewModel.Length<TransformationD3ViewModel>(nameof(OffsetX1), "X");
		public static readonly IProperty OffsetX2IProperty = Vector3ViewModel.Length<TransformationD3ViewModel>(nameof(OffsetX2), "Y");
		public static readonly IProperty OffsetX3IProperty = Vector3ViewModel.Length<TransformationD3ViewModel>(nameof(OffsetX3), "Z");
		/// <summary>
		/// The angles use Angle rather than Length, so they carry radian and degree metadata
		/// instead of metres.
		/// </summary>
		public static readonly IProperty AngleX1IProperty = Angle(nameof(AngleX1), "X");
		public static readonly IProperty AngleX2IProperty = Angle(nameof(AngleX2), "Y");
		public static readonly IProperty AngleX3IProperty = Angle(nameof(AngleX3), "Z");

		private double _offsetX1;
		private double _offsetX2;
		private double _offsetX3;
		private double _angleX1;
		private double _angleX2;
		private double _angleX3;
		/// <summary>
		/// Same role as in the other view models, guarding all six components at once.
		/// </summary>
		private bool _synchronizing;

		public double OffsetX1
		{
			get => _offsetX1;
			// All six setters go through UpdateModel, so one changed component rebuilds the whole
			// transformation.
			set { if (SetValue(nameof(OffsetX1), _offsetX1 != value, value, ref _offsetX1) && !_synchronizing) UpdateModel(); }
		}

		public double OffsetX2
		{
			get => _offsetX2;
			set { if (SetValue(nameof(OffsetX2), _offsetX2 != value, value, ref _offsetX2) && !_synchronizing) UpdateModel(); }
		}

		public double OffsetX3
		{
			get => _offsetX3;
			set { if (SetValue(nameof(OffsetX3), _offsetX3 != value, value, ref _offsetX3) && !_synchronizing) UpdateModel(); }
		}

		public double AngleX1
		{
			get => _angleX1;
			set { if (SetValue(nameof(AngleX1), _angleX1 != value, value, ref _angleX1) && !_synchronizing) UpdateModel(); }
		}

		public double AngleX2
		{
			get => _angleX2;
			set { if (SetValue(nameof(AngleX2), _angleX2 != value, value, ref _angleX2) && !_synchronizing) UpdateModel(); }
		}

		public double AngleX3
		{
			get => _angleX3;
			set { if (SetValue(nameof(AngleX3), _angleX3 != value, value, ref _angleX3) && !_synchronizing) UpdateModel(); }
		}

		protected override void OnModelChanged(TransformationD3 newValue, TransformationD3 oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			// The components follow the model without writing it back part by part.
			_synchronizing = true;
			// Offsets are read from the model's Offset vector and angles straight from the model,
			// and all six are copied before the flag is cleared.
			OffsetX1 = newValue.Offset.X1;
			OffsetX2 = newValue.Offset.X2;
			OffsetX3 = newValue.Offset.X3;
			AngleX1 = newValue.AngleX1;
			AngleX2 = newValue.AngleX2;
			AngleX3 = newValue.AngleX3;
			_synchronizing = false;
		}

		private void UpdateModel()
		{
			// Builds the new transformation from the six stored components and takes Scale from
			// the current model, because no component here edits it.
			Model = new TransformationD3(new Vector3(_offsetX1, _offsetX2, _offsetX3), _angleX1, _angleX2, _angleX3, Model.Scale);
		}

		/// <summary>
		/// Private to this class. The value is stored in radians (Derived.Radian), while the
		/// display quality is arc degrees, so a stored value of π/2 appears as 90.
		/// </summary>
		private static IProperty Angle(string name, string displayName)
		{
			var property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TransformationD3ViewModel>(name);
			Metadata.Quality[property.Metadata] = Derived.Radian;
			Metadata.DisplayQuality[property.Metadata] = Units.ArcDegree;
			Metadata.Name[property.Metadata] = displayName;
			return property;
		}
	}
}
