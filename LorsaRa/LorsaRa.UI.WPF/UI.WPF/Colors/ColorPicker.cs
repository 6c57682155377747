/*
 * Offers colour choice in WPF. A ColorPicker builds its whole visual tree in code: one tab per
 * IColorPickerSelectorFactory in ColorSelectorsList, a hex text box, an opacity slider and a
 * swatch. The factories make list boxes of named colours, either the WPF ones or an RAL table, and
 * a choice in a list writes the picker's Color; the Color callback then refreshes the swatch, the
 * text and the slider. Changing DropDownMode or ShowAlphaEditor rebuilds the whole tree. The two
 * converters carry colours between the model types and WPF colours and brushes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using LorsaRa.Common.Colors;
using MediaColor = System.Windows.Media.Color;

namespace LorsaRa.UI.WPF.Colors
{
	/// <summary>
	/// Makes a part of a <see cref="ColorPicker"/> in which the user chooses a colour, shown under
	/// its <see cref="Header"/>.
	/// </summary>
	public interface IColorPickerSelectorFactory
	{
		object Header { get; set; }

		/// <summary>
		/// Called on every rebuild of the picker; the element returned becomes the content of a new
		/// tab.
		/// </summary>
		FrameworkElement CreateSelector(ColorPicker picker);
	}

	/// <summary>
	/// A list of named colours; choosing one sets the colour of the picker.
	/// </summary>
	public abstract class ColorListSelectorFactoryBase : IColorPickerSelectorFactory
	{
		public object Header { get; set; }

		/// <summary>
		/// The colours offered, with their names.
		/// </summary>
		protected abstract IEnumerable<KeyValuePair<string, MediaColor>> Colors { get; }

		public FrameworkElement CreateSelector(ColorPicker picker)
		{
			// The item template is a DockPanel holding a bordered swatch and a text block. The
			// swatch's background is bound to the pair's Value through ColorToBrushConverter, and
			// the text block is bound to the pair's Key.
			var item = new FrameworkElementFactory(typeof(DockPanel));
			var swatch = new FrameworkElementFactory(typeof(Border));
			swatch.SetValue(FrameworkElement.WidthProperty, 24.0);
			swatch.SetValue(FrameworkElement.HeightProperty, 16.0);
			swatch.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
			swatch.SetValue(Border.BorderBrushProperty, Brushes.Gray);
			swatch.SetValue(Border.BorderThicknessProperty, new Thickness(1));
			swatch.SetBinding(Border.BackgroundProperty, new Binding("Value") { Converter = ColorToBrushConverter.Instance });
			var name = new FrameworkElementFactory(typeof(TextBlock));
			name.SetBinding(TextBlock.TextProperty, new Binding("Key"));
			name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			item.AppendChild(swatch);
			item.AppendChild(name);
			var list = new ListBox
			{
				ItemsSource = Colors.ToList(),
				ItemTemplate = new DataTemplate { VisualTree = item },
				MaxHeight = 300,
			};
			// Preselects the first entry whose red, green and blue match the picker's colour;
			// alpha is ignored, and nothing is selected if no entry matches. It is set before
			// SelectionChanged is hooked, so the preselection does not write a colour back to the
			// picker.
			list.SelectedItem = list.Items.OfType<KeyValuePair<string, MediaColor>>().FirstOrDefault(c => SameColor(c.Value, picker.Color));
			list.SelectionChanged += (s, e) =>
			{
				if (list.SelectedItem is KeyValuePair<string, MediaColor> chosen)
				{
					// A list entry gives only red, green and blue. With the alpha editor shown,
					// the picker keeps its current opacity; otherwise the colour is made opaque.
					// For example, a picker at #80FF0000 given blue becomes #800000FF.
					picker.Color = MediaColor.FromArgb(picker.ShowAlphaEditor ? picker.Color.A : (byte)255, chosen.Value.R, chosen.Value.G, chosen.Value.B);
				}
			};
			return list;
		}

		/// <summary>
		/// Compares only red, green and blue, so a half-transparent picker colour still finds its
		/// opaque list entry.
		/// </summary>
		static bool SameColor(MediaColor a, MediaColor b) => a.R == b.R && a.G == b.G && a.B == b.B;
	}

	/// <summary>
	/// The named colours of WPF.
	/// </summary>
	public class ColorListSelectorFactory : ColorListSelectorFactoryBase
	{
		/// <summary>
		/// The colours are read by reflection from the static Color properties of
		/// System.Windows.Media.Colors and named by property name. The last filter drops any colour
		/// that is not fully opaque, such as Transparent.
		/// </summary>
		protected override IEnumerable<KeyValuePair<string, MediaColor>> Colors =>
			typeof(System.Windows.Media.Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
				.Where(p => p.PropertyType == typeof(MediaColor))
				.Select(p => new KeyValuePair<string, MediaColor>(p.Name, (MediaColor)p.GetValue(null)))
				.Where(c => c.Value.A == 255);
	}

	/// <summary>
	/// Colours of the RAL Classic standard with their numbers (sRGB approximations).
	/// </summary>
	public class RALColorListSelectorFactory : ColorListSelectorFactoryBase
	{
		/// <summary>
		/// Each entry must be four characters of number, one space, then six hexadecimal digits for
		/// red, green and blue; Colors relies on this exact layout.
		/// </summary>
		static readonly string[] Table =
		{
			"1000 CCC58F", "1001 D1BC8A", "1002 D2B773", "1003 F7BA0B", "1013 E3D9C6", "1015 E6D2B5", "1018 F8F32B", "1021 F6B600", "1023 F7B500",
			"2000 DA6E00", "2004 F44611", "3000 AB2524", "3003 8D1D2C", "3020 CC2C24", "5002 00387B", "5010 004F7C", "5012 0089B6", "5015 2874B2",
			"6005 0F4336", "6018 4BA82E", "6029 007243", "7016 383E42", "7035 D7D7D7", "7040 9DA3A6", "8017 442F29", "9001 E9E0D2", "9005 0E0E10",
			"9006 A1A1A0", "9010 F7F9EF", "9016 F7FBF5",
		};

		/// <summary>
		/// The sequence is deferred, so the entries are parsed again each time it is enumerated. An
		/// entry "NNNN RRGGBB" becomes the name "RAL NNNN" and the colour made from the three hex
		/// pairs. A shorter entry or a non-hex digit throws.
		/// </summary>
		protected override IEnumerable<KeyValuePair<string, MediaColor>> Colors => Table.Select(entry =>
		{
			string hex = entry.Substring(5);
			return new KeyValuePair<string, MediaColor>("RAL " + entry.Substring(0, 4), MediaColor.FromRgb(
				byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber), byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber), byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber)));
		});
	}

	/// <summary>
	/// Chooses a colour: in the lists of <see cref="ColorSelectorsList"/> (made in
	/// <see cref="InitColorSelectors"/>), by its hexadecimal text and, with
	/// <see cref="ShowAlphaEditor"/>, its opacity; with <see cref="DropDownMode"/> the choice
	/// opens below a button showing the colour.
	/// </summary>
	public class ColorPicker : Control
	{
		/// <summary>
		/// A change of Color only refreshes the swatch, the text and the slider. The default is
		/// white, and bindings to this property are two-way by default.
		/// </summary>
		public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(nameof(Color), typeof(MediaColor), typeof(ColorPicker),
			new FrameworkPropertyMetadata(System.Windows.Media.Colors.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ColorPicker)d).ShowColor()));

		/// <summary>
		/// Rebuilds the whole tree, because this setting changes where the swatch and the chooser
		/// sit.
		/// </summary>
		public static readonly DependencyProperty DropDownModeProperty = DependencyProperty.Register(nameof(DropDownMode), typeof(bool), typeof(ColorPicker),
			new PropertyMetadata(false, (d, e) => ((ColorPicker)d).Build()));

		/// <summary>
		/// Rebuilds the whole tree, because this setting decides whether the slider exists at all.
		/// </summary>
		public static readonly DependencyProperty ShowAlphaEditorProperty = DependencyProperty.Register(nameof(ShowAlphaEditor), typeof(bool), typeof(ColorPicker),
			new PropertyMetadata(true, (d, e) => ((ColorPicker)d).Build()));

		readonly Border _root = new Border();
		readonly TextBox _hex = new TextBox { MinWidth = 80, VerticalContentAlignment = VerticalAlignment.Center };
		readonly Slider _alpha = new Slider { Minimum = 0, Maximum = 255, MinWidth = 100 };
		readonly Border _swatch = new Border { MinWidth = 32, MinHeight = 18, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(2) };
		/// <summary>
		/// Set while ShowColor writes to the slider. The slider's ValueChanged handler checks it,
		/// so that this write is not turned back into a new Color.
		/// </summary>
		bool _showing;

		public ColorPicker()
		{
			ColorSelectorsList = new ObservableCollection<IColorPickerSelectorFactory>();
			// The list is filled before the first Build, so the tabs include its factories. Later
			// changes to ColorSelectorsList show only after a rebuild, because the collection is
			// not watched.
			InitColorSelectors();
			// The hex text is read only on losing focus or on Enter, so partial text is not parsed
			// while it is typed.
			_hex.LostKeyboardFocus += (s, e) => ReadHex();
			_hex.KeyDown += (s, e) =>
			{
				if (e.Key == System.Windows.Input.Key.Enter)
				{
					ReadHex();
				}
			};
			_alpha.ValueChanged += (s, e) =>
			{
				if (!_showing)
				{
					// Keeps red, green and blue, and takes only the opacity from the slider.
					Color = MediaColor.FromArgb((byte)_alpha.Value, Color.R, Color.G, Color.B);
				}
			};
			// The control has no template. _root is its single visual and logical child, and the
			// overrides below report and lay out only it.
			AddVisualChild(_root);
			AddLogicalChild(_root);
			Build();
		}

		public MediaColor Color
		{
			get => (MediaColor)GetValue(ColorProperty);
			set => SetValue(ColorProperty, value);
		}

		public bool DropDownMode
		{
			get => (bool)GetValue(DropDownModeProperty);
			set => SetValue(DropDownModeProperty, value);
		}

		public bool ShowAlphaEditor
		{
			get => (bool)GetValue(ShowAlphaEditorProperty);
			set => SetValue(ShowAlphaEditorProperty, value);
		}

		/// <summary>
		/// The lists the colour is chosen in.
		/// </summary>
		public ObservableCollection<IColorPickerSelectorFactory> ColorSelectorsList { get; }

		/// <summary>
		/// Fills <see cref="ColorSelectorsList"/>; by default with the named colours.
		/// </summary>
		protected virtual void InitColorSelectors()
		{
			ColorSelectorsList.Add(new ColorListSelectorFactory { Header = Properties.Resources.Colors });
		}

		void Build()
		{
			var tabs = new TabControl();
			foreach (IColorPickerSelectorFactory factory in ColorSelectorsList)
			{
				// Each rebuild asks every factory for a new selector, so each list preselects the
				// current colour.
				tabs.Items.Add(new TabItem { Header = factory.Header, Content = factory.CreateSelector(this) });
			}
			var editors = new DockPanel { Margin = new Thickness(2) };
			DockPanel.SetDock(_hex, Dock.Left);
			// The hex box, the slider and the swatch are reused across rebuilds. They are taken
			// out of any earlier panel first, because an element can have only one parent.
			if (_hex.Parent is Panel hexParent)
			{
				hexParent.Children.Remove(_hex);
			}
			if (_alpha.Parent is Panel alphaParent)
			{
				alphaParent.Children.Remove(_alpha);
			}
			editors.Children.Add(_hex);
			if (ShowAlphaEditor)
			{
				editors.Children.Add(_alpha);
			}
			var chooser = new DockPanel();
			DockPanel.SetDock(editors, Dock.Bottom);
			chooser.Children.Add(editors);
			chooser.Children.Add(tabs);
			if (_swatch.Parent is Panel swatchParent)
			{
				swatchParent.Children.Remove(_swatch);
			}
			// In drop-down mode the swatch is the button's face and the chooser opens in its
			// popup. Otherwise the swatch sits above the chooser.
			if (DropDownMode)
			{
				var button = new DropDownButton
				{
					Content = _swatch,
					HorizontalContentAlignment = HorizontalAlignment.Stretch,
					PopupContent = new Border { Background = SystemColors.WindowBrush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = chooser },
				};
				_root.Child = button;
			}
			else
			{
				DockPanel.SetDock(_swatch, Dock.Top);
				chooser.Children.Insert(0, _swatch);
				_root.Child = chooser;
			}
			// Makes the new parts show the current colour.
			ShowColor();
		}

		void ShowColor()
		{
			_showing = true;
			try
			{
				MediaColor color = Color;
				_swatch.Background = new SolidColorBrush(color);
				// With the alpha editor the text is #AARRGGBB, otherwise #RRGGBB. For example, red
				// at opacity 128 shows as "#80FF0000" in the first case and "#FF0000" in the
				// second.
				_hex.Text = ShowAlphaEditor ? color.ToString(CultureInfo.InvariantCulture) : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
				_alpha.Value = color.A;
			}
			finally
			{
				_showing = false;
			}
		}

		void ReadHex()
		{
			try
			{
				// Uses WPF's converter, named in full because this namespace has its own
				// ColorConverter. It accepts colour names as well as hex text.
				if (System.Windows.Media.ColorConverter.ConvertFromString(_hex.Text.Trim()) is MediaColor color)
				{
					// Without the alpha editor, any typed opacity is dropped and the colour is
					// made opaque.
					Color = ShowAlphaEditor ? color : MediaColor.FromArgb(255, color.R, color.G, color.B);
				}
			}
			catch (FormatException)
			{
				// Unreadable text is replaced by the text of the unchanged colour.
				ShowColor();
			}
		}

		protected override int VisualChildrenCount => 1;

		protected override Visual GetVisualChild(int index) => _root;

		protected override Size MeasureOverride(Size constraint)
		{
			_root.Measure(constraint);
			return _root.DesiredSize;
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			_root.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}
	}

	/// <summary>
	/// Converts the colours of the models (<see cref="IColor"/>) to WPF colours and back (as
	/// <see cref="ColorSRGB"/>).
	/// </summary>
	public class ColorConverter : IValueConverter
	{
		public static ColorConverter Instance { get; } = new ColorConverter();

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A ColorSRGB passes through with its alpha. Any other IColor is converted through
			// ToScRGB to sRGB and comes out opaque. Any other value shows as transparent.
			switch (value)
			{
				case ColorSRGB srgb:
					return MediaColor.FromArgb(srgb.A, srgb.R, srgb.G, srgb.B);
				case IColor color:
					ColorSRGB converted = color.ToScRGB().ColorSRGB;
					return MediaColor.FromRgb(converted.R, converted.G, converted.B);
				default:
					return System.Windows.Media.Colors.Transparent;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Returns a ColorSRGB that keeps the alpha. A value that is not a colour leaves the
			// source unchanged.
			return value is MediaColor color ? new ColorSRGB(color.R, color.G, color.B, color.A) : Binding.DoNothing;
		}
	}

	/// <summary>
	/// A brush of a WPF colour.
	/// </summary>
	sealed class ColorToBrushConverter : IValueConverter
	{
		public static ColorToBrushConverter Instance { get; } = new ColorToBrushConverter();

		/// <summary>
		/// Converts one way only: it gives null for anything but a colour, and ConvertBack never
		/// writes back.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is MediaColor color ? new SolidColorBrush(color) : null;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
	}
}
