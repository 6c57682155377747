using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.Containments;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.UI.WPF.PropertyDefinitions;
using CommonMetadata = LorsaRa.Common.Metadata;
using UIMetadata = LorsaRa.UI.WPF.PropertyDefinitions.Metadata;
using WpfMetadata = LorsaRa.Common.WPF.Metadata;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Shows a value with its viewer template and, when clicked or focused, edits it with its
	/// editor template. The templates come from the metadata of <see cref="Property"/> (its
	/// allocators, templates and resources), then from <see cref="PropertyControl.PropertyEditorTemplateFactories"/>,
	/// then from the resources keyed by the type of the value and the context
	/// (<see cref="ViewerContext"/>, <see cref="AssigningEditorContext"/>, <see cref="EditorContext"/>),
	/// else a text, a check box, a list of the values of an enumeration or a text box.
	/// </summary>
	public class ValueControl : ContentControl
	{
		/// <summary>
		/// The context of the templates that show a value.
		/// </summary>
		public const string ViewerContext = "Viewer";

		/// <summary>
		/// The context of the templates that edit a value in place.
		/// </summary>
		public const string EditorContext = "Editor";

		/// <summary>
		/// The context of the templates that assign a new value; they bind with
		/// <see cref="CreateAssigningEditorBinding"/>.
		/// </summary>
		public const string AssigningEditorContext = "AssigningEditor";

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(ValueControl),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

		public static readonly DependencyProperty PropertyProperty = DependencyProperty.Register(nameof(Property), typeof(IProperty), typeof(ValueControl),
			new PropertyMetadata(null, OnPropertyChanged));

		public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(nameof(Item), typeof(object), typeof(ValueControl),
			new PropertyMetadata(null, OnTemplateInputChanged));

		public static readonly DependencyProperty ContextProperty = DependencyProperty.Register(nameof(Context), typeof(string), typeof(ValueControl),
			new PropertyMetadata(null, OnTemplateInputChanged));

		public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(ValueControl),
			new PropertyMetadata(false, OnTemplateInputChanged));

		public static readonly DependencyProperty ShowEditorDirectlyProperty = DependencyProperty.Register(nameof(ShowEditorDirectly), typeof(bool), typeof(ValueControl),
			new PropertyMetadata(false, OnTemplateInputChanged));

		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(ValueControl),
			new PropertyMetadata(false, OnTemplateInputChanged));

		public static readonly DependencyProperty ShowQualityProperty = DependencyProperty.Register(nameof(ShowQuality), typeof(bool), typeof(ValueControl),
			new PropertyMetadata(true, OnTemplateInputChanged));

		static readonly DependencyPropertyKey DisplayTextPropertyKey = DependencyProperty.RegisterReadOnly(nameof(DisplayText), typeof(string), typeof(ValueControl),
			new PropertyMetadata(null));

		public static readonly DependencyProperty DisplayTextProperty = DisplayTextPropertyKey.DependencyProperty;

		ResourceDictionary _propertyResources;
		Type _templateValueType;
		bool _updating;

		static ValueControl()
		{
			FocusableProperty.OverrideMetadata(typeof(ValueControl), new FrameworkPropertyMetadata(true));
			HorizontalContentAlignmentProperty.OverrideMetadata(typeof(ValueControl), new FrameworkPropertyMetadata(HorizontalAlignment.Stretch));
			VerticalContentAlignmentProperty.OverrideMetadata(typeof(ValueControl), new FrameworkPropertyMetadata(VerticalAlignment.Center));
		}

		public ValueControl()
		{
			Loaded += (s, e) => UpdateTemplate();
		}

		/// <summary>
		/// The value shown and edited.
		/// </summary>
		public object Value
		{
			get => GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		/// <summary>
		/// The property whose value is shown; its metadata chooses the templates.
		/// </summary>
		public IProperty Property
		{
			get => (IProperty)GetValue(PropertyProperty);
			set => SetValue(PropertyProperty, value);
		}

		/// <summary>
		/// The owner of the property.
		/// </summary>
		public object Item
		{
			get => GetValue(ItemProperty);
			set => SetValue(ItemProperty, value);
		}

		/// <summary>
		/// The context the metadata is read in.
		/// </summary>
		public string Context
		{
			get => (string)GetValue(ContextProperty);
			set => SetValue(ContextProperty, value);
		}

		public bool IsEditing
		{
			get => (bool)GetValue(IsEditingProperty);
			set => SetValue(IsEditingProperty, value);
		}

		/// <summary>
		/// True shows the editor at once (as does the metadata <see cref="UIMetadata.ShowEditorDirectly"/>).
		/// </summary>
		public bool ShowEditorDirectly
		{
			get => (bool)GetValue(ShowEditorDirectlyProperty);
			set => SetValue(ShowEditorDirectlyProperty, value);
		}

		/// <summary>
		/// True only shows the value (as do a read-only property and the metadata
		/// <see cref="CommonMetadata.IsReadOnly"/>).
		/// </summary>
		public bool IsReadOnly
		{
			get => (bool)GetValue(IsReadOnlyProperty);
			set => SetValue(IsReadOnlyProperty, value);
		}

		/// <summary>
		/// True shows the unit after a number.
		/// </summary>
		public bool ShowQuality
		{
			get => (bool)GetValue(ShowQualityProperty);
			set => SetValue(ShowQualityProperty, value);
		}

		/// <summary>
		/// The text of the value in the display quality and number format of the property.
		/// </summary>
		public string DisplayText => (string)GetValue(DisplayTextProperty);

		MetadataCollection PropertyMetadata => Property?.Metadata;

		/// <summary>
		/// True where the value may not be changed here.
		/// </summary>
		public bool IsValueReadOnly
		{
			get
			{
				if (IsReadOnly)
				{
					return true;
				}
				IProperty property = Property;
				if (property == null)
				{
					return false;
				}
				if (CommonMetadata.IsReadOnly.GetValue(property.Metadata, Item, Context))
				{
					return true;
				}
				try
				{
					// A value that cannot be replaced is still edited in place by its editor template.
					return Item != null && property.IsReadOnly(Item) && WpfMetadata.EditorTemplate.GetValue(property.Metadata, Item, Context) == null;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		bool IsEditorShown => !IsValueReadOnly && (IsEditing || ShowEditorDirectly || (PropertyMetadata != null && UIMetadata.ShowEditorDirectly.GetValue(PropertyMetadata, Item, Context)));

		#region Bindings and templates for the callers

		/// <summary>
		/// The binding of an assigning editor to the value of the value control it is shown in;
		/// with <paramref name="path"/>, to that path of the data context (as in the rows of a
		/// table).
		/// </summary>
		public static Binding CreateAssigningEditorBinding(string path = null, IValueConverter converter = null)
		{
			Binding binding = string.IsNullOrEmpty(path)
				? new Binding(nameof(Value)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ValueControl), 1) }
				: new Binding(path);
			binding.Mode = BindingMode.TwoWay;
			binding.Converter = converter;
			binding.ValidatesOnExceptions = true;
			return binding;
		}

		/// <summary>
		/// Makes <paramref name="binding"/> (null: a new one) a two-way binding of
		/// <paramref name="path"/> (null or empty: the value of the value control) updated on
		/// <paramref name="updateSourceTrigger"/>.
		/// </summary>
		public static Binding SetupTwoWayBinding(Binding binding, string path, UpdateSourceTrigger updateSourceTrigger)
		{
			if (binding == null)
			{
				binding = CreateAssigningEditorBinding(path);
			}
			else if (!string.IsNullOrEmpty(path))
			{
				binding.Path = new PropertyPath(path);
			}
			binding.Mode = BindingMode.TwoWay;
			binding.UpdateSourceTrigger = updateSourceTrigger;
			return binding;
		}

		/// <summary>
		/// The template of a text box that assigns the text it is given; with
		/// <paramref name="acceptsReturn"/> it holds several lines.
		/// </summary>
		public static DataTemplate CreateDefaultStringTemplate(bool acceptsReturn)
		{
			DataTemplate template = Helper.CreateTemplate<TextBoxWithDefaultValue>(TextBoxWithDefaultValue.TextValueProperty, CreateAssigningEditorBinding());
			template.VisualTree.SetValue(TextBoxBase.AcceptsReturnProperty, acceptsReturn);
			if (acceptsReturn)
			{
				template.VisualTree.SetValue(TextBox.TextWrappingProperty, TextWrapping.Wrap);
				template.VisualTree.SetValue(TextBoxBase.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
			}
			return template;
		}

		/// <summary>
		/// The template that shows a number right aligned, in the display quality and number
		/// format of the property of the value control.
		/// </summary>
		public static DataTemplate CreateNumberViewerTemplate()
		{
			DataTemplate template = Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
				new Binding(nameof(DisplayText)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ValueControl), 1), Mode = BindingMode.OneWay });
			template.VisualTree.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
			template.VisualTree.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
			return template;
		}

		/// <summary>
		/// Adds to <paramref name="resources"/> the view of the interval conditions of
		/// <typeparamref name="T"/>: a text box showing the interval in <paramref name="displayQuality"/>
		/// (the values are in <paramref name="quality"/>) written by <paramref name="intervalConverter"/>.
		/// </summary>
		public static void AddQualifiedIntervalTemplate<T>(ResourceDictionary resources, IValueConverter intervalConverter, IQuality quality, IQuality displayQuality)
			where T : IComparable<T>
		{
			ValidationHelper.ValidateNonNullArgument(resources, nameof(resources));
			ValidationHelper.ValidateNonNullArgument(intervalConverter, nameof(intervalConverter));
			var binding = new Binding(nameof(IntervalCondition<T>.Interval))
			{
				Mode = BindingMode.TwoWay,
				Converter = new QualifiedIntervalConverter<T>(intervalConverter, quality, displayQuality ?? quality),
				ValidatesOnExceptions = true,
			};
			DataTemplate template = Helper.CreateTemplate<TextBoxWithDefaultValue>(TextBoxWithDefaultValue.TextValueProperty, binding);
			template.DataType = typeof(IntervalCondition<T>);
			resources.Add(template);
		}

		/// <summary>
		/// Converts the ends of an interval from the quality of the values to the display
		/// quality before the interval converter writes it, and back.
		/// </summary>
		sealed class QualifiedIntervalConverter<T> : IValueConverter where T : IComparable<T>
		{
			readonly IValueConverter _intervalConverter;
			readonly IQuality _quality;
			readonly IQuality _displayQuality;

			public QualifiedIntervalConverter(IValueConverter intervalConverter, IQuality quality, IQuality displayQuality)
			{
				_intervalConverter = intervalConverter;
				_quality = quality;
				_displayQuality = displayQuality;
			}

			static IInterval<T> Convert(IInterval<T> interval, IQuality from, IQuality to)
			{
				return new Interval<T>(ConvertEnd(interval.FromValue, from, to), interval.FromIncluded, ConvertEnd(interval.ToValue, from, to), interval.ToIncluded);
			}

			static T ConvertEnd(T value, IQuality from, IQuality to)
			{
				// The unbounded ends stay unbounded.
				if (value is double d && (double.IsInfinity(d) || d == double.MaxValue || d == double.MinValue))
				{
					return value;
				}
				return LorsaRa.Common.Qualities.Helper.Convert(value, from, to);
			}

			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				if (value is IInterval<T> interval)
				{
					value = Convert(interval, _quality, _displayQuality);
				}
				return _intervalConverter.Convert(value, targetType, parameter, culture);
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				object result = _intervalConverter.ConvertBack(value, targetType, parameter, culture);
				return result is IInterval<T> interval ? Convert(interval, _displayQuality, _quality) : result;
			}
		}

		#endregion

		#region Template choice

		static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (ValueControl)d;
			control.Content = e.NewValue;
			control.UpdateDisplayText();
			Type type = e.NewValue?.GetType();
			if (type != null && type != control._templateValueType)
			{
				control.UpdateTemplate();
			}
		}

		static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (ValueControl)d;
			control.UpdatePropertyResources();
			control.UpdateTemplate();
		}

		static void OnTemplateInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((ValueControl)d).UpdateTemplate();
		}

		void UpdatePropertyResources()
		{
			if (_propertyResources != null)
			{
				Resources.MergedDictionaries.Remove(_propertyResources);
				_propertyResources = null;
			}
			IProperty property = Property;
			ResourceDictionary resources = property != null ? WpfMetadata.Resources.GetValue(property.Metadata, Item, Context) : null;
			if (resources != null)
			{
				_propertyResources = resources;
				Resources.MergedDictionaries.Add(resources);
			}
		}

		void UpdateDisplayText()
		{
			object value = Value;
			IProperty property = Property;
			object text = property != null
				? PropertyDefinitions.Helper.FormatPropertyValue(value, property, Item, Context, ShowQuality)
				: PropertyDefinitions.Helper.FormatValue(value, null);
			SetValue(DisplayTextPropertyKey, text?.ToString());
		}

		/// <summary>
		/// Chooses the template for the value and the state of the control.
		/// </summary>
		public void UpdateTemplate()
		{
			if (_updating)
			{
				return;
			}
			_updating = true;
			try
			{
				UpdateDisplayText();
				Type valueType = ValueType;
				_templateValueType = Value?.GetType();
				var input = new DataTemplateInput(Property, Item, Context, ShowQuality);
				DataTemplate template = null;
				if (IsEditorShown)
				{
					template = FindEditorTemplate(input, valueType);
				}
				ContentTemplate = template ?? FindViewerTemplate(input, valueType);
			}
			finally
			{
				_updating = false;
			}
		}

		/// <summary>
		/// The type of the value: of the value itself, else the value type of the property.
		/// </summary>
		Type ValueType
		{
			get
			{
				Type type = Value?.GetType();
				if (type != null)
				{
					return type;
				}
				IProperty property = Property;
				if (property == null)
				{
					return null;
				}
				try
				{
					return property.ValueType(Item);
				}
				catch (Exception)
				{
					return property.ValueTypeSafe();
				}
			}
		}

		DataTemplate FindViewerTemplate(DataTemplateInput input, Type valueType)
		{
			MetadataCollection metadata = PropertyMetadata;
			if (metadata != null)
			{
				DataTemplate template = UIMetadata.ViewerTemplateAllocator.GetValue(metadata, Item, Context)?.Invoke(input)
					?? WpfMetadata.ViewerTemplate.GetValue(metadata, Item, Context);
				if (template != null)
				{
					return template;
				}
			}
			return FindResourceTemplate(valueType, ViewerContext)
				?? FindResourceTemplate(valueType, null)
				?? CreateDefaultViewerTemplate(valueType);
		}

		DataTemplate FindEditorTemplate(DataTemplateInput input, Type valueType)
		{
			MetadataCollection metadata = PropertyMetadata;
			if (metadata != null)
			{
				DataTemplate template = UIMetadata.EditorTemplateAllocator.GetValue(metadata, Item, Context)?.Invoke(input)
					?? WpfMetadata.EditorTemplate.GetValue(metadata, Item, Context)
					?? WpfMetadata.AssigningEditorTemplate.GetValue(metadata, Item, Context);
				if (template != null)
				{
					return template;
				}
			}
			if (valueType != null)
			{
				foreach (Type type in TypeAndBases(valueType))
				{
					if (PropertyControl.PropertyEditorTemplateFactories.TryGetValue(type, out Func<DataTemplateInput, DataTemplate> factory) && factory != null)
					{
						DataTemplate template = factory(input);
						if (template != null)
						{
							return template;
						}
					}
				}
			}
			return FindResourceTemplate(valueType, AssigningEditorContext)
				?? FindResourceTemplate(valueType, EditorContext)
				?? CreateDefaultEditorTemplate(valueType);
		}

		/// <summary>
		/// The template of <paramref name="valueType"/> (or of its nearest base type or interface)
		/// in <paramref name="context"/> found in the resources around the control.
		/// </summary>
		DataTemplate FindResourceTemplate(Type valueType, string context)
		{
			if (valueType == null)
			{
				return null;
			}
			foreach (Type type in TypeAndBases(valueType))
			{
				if (TryFindResource(Helper.TemplateKey(type, context)) is DataTemplate template)
				{
					return template;
				}
			}
			return null;
		}

		static IEnumerable<Type> TypeAndBases(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				yield return t;
			}
			foreach (Type i in type.GetInterfaces())
			{
				yield return i;
			}
		}

		DataTemplate CreateDefaultViewerTemplate(Type valueType)
		{
			DataTemplate template = Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty,
				new Binding(nameof(DisplayText)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ValueControl), 1), Mode = BindingMode.OneWay });
			template.VisualTree.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
			if (valueType != null && PropertyDefinitions.Helper.IsNumberType(valueType))
			{
				template.VisualTree.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
			}
			return template;
		}

		DataTemplate CreateDefaultEditorTemplate(Type valueType)
		{
			if (valueType == null)
			{
				return null;
			}
			Type type = Nullable.GetUnderlyingType(valueType) ?? valueType;
			if (type == typeof(bool))
			{
				Binding binding = CreateAssigningEditorBinding();
				binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
				DataTemplate template = Helper.CreateTemplate<CheckBox>(ToggleButton.IsCheckedProperty, binding);
				template.VisualTree.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
				return template;
			}
			if (type.IsEnum)
			{
				Binding binding = CreateAssigningEditorBinding();
				binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
				DataTemplate template = Helper.CreateTemplate<ComboBox>(Selector.SelectedItemProperty, binding);
				template.VisualTree.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(type));
				IValueConverter toText = PropertyMetadata != null ? UIMetadata.ToTextConverter.GetValue(PropertyMetadata, Item, Context) : null;
				template.VisualTree.SetValue(ItemsControl.ItemTemplateProperty,
					Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneWay, Converter = toText ?? EnumToTextConverter.Create(type) }));
				return template;
			}
			if (type == typeof(string) || PropertyDefinitions.Helper.IsNumberType(type) || type == typeof(char) || type == typeof(DateTime) || type == typeof(TimeSpan)
				|| type == typeof(Guid) || type == typeof(Uri) || typeof(IMultiCulture<string>).IsAssignableFrom(type))
			{
				Binding binding = CreateAssigningEditorBinding(null, new ValueTextConverter(this, type));
				DataTemplate template = Helper.CreateTemplate<TextBoxWithDefaultValue>(TextBoxWithDefaultValue.TextValueProperty, binding);
				if (PropertyDefinitions.Helper.IsNumberType(type))
				{
					template.VisualTree.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Right);
				}
				return template;
			}
			if (typeof(IHaveAvailableProperties).IsAssignableFrom(type) && Value != null)
			{
				// The properties of the value are edited in place.
				DataTemplate template = Helper.CreateTemplate<PropertiesControl>(PropertiesControl.ValueProperty, new Binding { Mode = BindingMode.OneWay });
				template.VisualTree.SetBinding(PropertiesControl.ContextProperty, new Binding(nameof(Context)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ValueControl), 1) });
				return template;
			}
			return null;
		}

		/// <summary>
		/// Writes the value as the text the user edits and reads the text back: numbers in the
		/// display quality and number format of the property (the text may end with the symbol of
		/// another quality of the quantity), multi culture texts in the current culture, other
		/// values through their type converters.
		/// </summary>
		sealed class ValueTextConverter : IValueConverter
		{
			readonly ValueControl _control;
			readonly Type _type;

			public ValueTextConverter(ValueControl control, Type type)
			{
				_control = control;
				_type = type;
			}

			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				if (value == null)
				{
					return string.Empty;
				}
				if (PropertyDefinitions.Helper.IsNumber(value))
				{
					return PropertyDefinitions.Helper.FormatValue(value, _control.PropertyMetadata, _control.Item, _control.Context, culture)?.ToString();
				}
				if (value is IMultiCulture<string> text)
				{
					return text.CurrentOrDefault();
				}
				return System.Convert.ToString(value, culture);
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				string text = (value as string ?? string.Empty).Trim();
				if (_type == typeof(string))
				{
					return value as string;
				}
				if (typeof(IMultiCulture<string>).IsAssignableFrom(_type))
				{
					return ToMultiCulture(text, _control.Value as IMultiCulture<string>);
				}
				if (text.Length == 0)
				{
					if (!_type.IsValueType || Nullable.GetUnderlyingType(_control.ValueType ?? _type) != null)
					{
						return null;
					}
					throw new FormatException(Properties.Resources.ValueIsRequired);
				}
				if (PropertyDefinitions.Helper.IsNumberType(_type))
				{
					return ParseNumber(text, culture);
				}
				TypeConverter converter = TypeDescriptor.GetConverter(_type);
				return converter.ConvertFromString(null, culture, text);
			}

			object ParseNumber(string text, CultureInfo culture)
			{
				MetadataCollection metadata = _control.PropertyMetadata;
				IQuality quality = null;
				IQuality displayQuality = null;
				if (metadata != null)
				{
					PropertyDefinitions.Helper.GetQualities(metadata, _control.Item, _control.Context, out quality, out displayQuality);
				}
				IQuality textQuality = displayQuality;
				foreach (IQuality candidate in QualitiesOf(quality, displayQuality))
				{
					string shortcut = candidate.Shortcut;
					if (!string.IsNullOrEmpty(shortcut) && text.EndsWith(shortcut, StringComparison.Ordinal) && text.Length > shortcut.Length)
					{
						text = text.Substring(0, text.Length - shortcut.Length).TrimEnd();
						textQuality = candidate;
						break;
					}
				}
				if (!double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out double number)
					&& !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				{
					throw new FormatException(string.Format(Properties.Resources.NotANumber, text));
				}
				if (quality != null && textQuality != null)
				{
					number = LorsaRa.Common.Qualities.Helper.Convert(number, textQuality, quality);
				}
				Type type = Nullable.GetUnderlyingType(_type) ?? _type;
				if (type == typeof(double))
				{
					return number;
				}
				if (type == typeof(float) || type == typeof(decimal))
				{
					return System.Convert.ChangeType(number, type, culture);
				}
				double rounded = System.Math.Round(number);
				if (System.Math.Abs(rounded - number) > 1e-9)
				{
					throw new FormatException(string.Format(Properties.Resources.NotAWholeNumber, text));
				}
				return System.Convert.ChangeType(rounded, type, culture);
			}

			/// <summary>
			/// The qualities of the quantity of <paramref name="quality"/> the user may write a
			/// number in, longest symbol first.
			/// </summary>
			static IEnumerable<IQuality> QualitiesOf(IQuality quality, IQuality displayQuality)
			{
				if (quality == null)
				{
					return Enumerable.Empty<IQuality>();
				}
				var qualities = new List<IQuality> { quality };
				if (displayQuality != null)
				{
					qualities.Add(displayQuality);
				}
				if (AppInitialization.Instance != null && AppInitialization.Instance.ContextToQualities.TryGetValue(quality.Context, out IEnumerable<IQuality> offered) && offered != null)
				{
					qualities.AddRange(offered.Where(q => q != null && q.Context.Id == quality.Context.Id));
				}
				return qualities.Distinct().OrderByDescending(q => q.Shortcut?.Length ?? 0);
			}

			static IMultiCulture<string> ToMultiCulture(string text, IMultiCulture<string> oldValue)
			{
				var result = new MultiCulture<string>();
				if (oldValue?.Cultures != null)
				{
					foreach (CultureInfo culture in oldValue.Cultures)
					{
						result[culture] = oldValue[culture];
					}
				}
				result[CultureInfo.CurrentUICulture] = text;
				return result;
			}
		}

		#endregion

		#region Editing

		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonDown(e);
			if (!IsEditorShown && !IsValueReadOnly)
			{
				StartEditing();
			}
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (e.NewFocus == this && !IsEditorShown && !IsValueReadOnly)
			{
				StartEditing();
			}
		}

		protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnIsKeyboardFocusWithinChanged(e);
			if (!(bool)e.NewValue && IsEditing)
			{
				// Popups of the editor (drop-down lists) keep the focus within.
				IsEditing = false;
			}
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (e.Key == Key.Escape && IsEditing)
			{
				IsEditing = false;
				Focus();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Shows the editor and gives it the keyboard focus.
		/// </summary>
		public void StartEditing()
		{
			IsEditing = true;
			FocusEditor();
		}

		/// <summary>
		/// Gives the keyboard focus to the first element of the editor that takes it.
		/// </summary>
		public void FocusEditor()
		{
			Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
			{
				ApplyTemplate();
				var editor = this.AllChildren().OfType<UIElement>().FirstOrDefault(c => c.Focusable && c.IsEnabled && c.IsVisible);
				if (editor != null)
				{
					editor.Focus();
					if (editor is TextBox textBox)
					{
						textBox.SelectAll();
					}
				}
			}));
		}

		#endregion
	}
}
