using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF.Converters;
using CommonMetadata = LorsaRa.Common.Metadata;

namespace LorsaRa.UI.WPF.PropertyDefinitions
{
	/// <summary>
	/// Shows the properties of a value, by groups, each in a <see cref="PropertyControl"/>. The
	/// properties are those of <see cref="Properties"/>, else those the <see cref="PropertiesProvider"/>
	/// gives for the value, else its available properties; the properties disabled in the context (<see cref="CommonMetadata.IsEnabled"/>)
	/// are left out.
	/// </summary>
	public class PropertiesControl : ContentControl
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(PropertiesControl),
			new PropertyMetadata(null, OnSourceChanged));

		public static readonly DependencyProperty PropertiesProviderProperty = DependencyProperty.Register(nameof(PropertiesProvider), typeof(IPropertyProvider), typeof(PropertiesControl),
			new PropertyMetadata(null, OnPropertiesProviderChanged));

		public static readonly DependencyProperty ContextProperty = DependencyProperty.Register(nameof(Context), typeof(string), typeof(PropertiesControl),
			new PropertyMetadata(null, OnSourceChanged));

		public static readonly DependencyProperty PropertiesProperty = DependencyProperty.Register(nameof(Properties), typeof(IEnumerable<IProperty>), typeof(PropertiesControl),
			new PropertyMetadata(null, OnSourceChanged));

		public static readonly DependencyProperty ShowQualityProperty = DependencyProperty.Register(nameof(ShowQuality), typeof(bool), typeof(PropertiesControl),
			new PropertyMetadata(true));

		readonly ItemsControl _itemsControl;
		readonly List<IProperty> _valueProperties = new List<IProperty>();
		INotifyPropertyChanged _observedValue;

		public PropertiesControl()
		{
			Focusable = false;
			IsTabStop = false;
			_itemsControl = new ItemsControl { Focusable = false, IsTabStop = false };
			Grid.SetIsSharedSizeScope(_itemsControl, true);
			_itemsControl.ItemTemplate = CreatePropertyTemplate();
			_itemsControl.GroupStyle.Add(new GroupStyle
			{
				HeaderTemplate = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, nameof(CollectionViewGroup.Name)),
			});
			Content = _itemsControl;
			Unloaded += (s, e) => ObserveValue(null);
			Loaded += (s, e) => UpdateProperties();
		}

		/// <summary>
		/// The value whose properties are shown.
		/// </summary>
		public object Value
		{
			get => GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		/// <summary>
		/// Tells the properties of the value; null: its available properties.
		/// </summary>
		public IPropertyProvider PropertiesProvider
		{
			get => (IPropertyProvider)GetValue(PropertiesProviderProperty);
			set => SetValue(PropertiesProviderProperty, value);
		}

		/// <summary>
		/// The properties shown, when they are chosen for the value already; null: the value's.
		/// </summary>
		public IEnumerable<IProperty> Properties
		{
			get => (IEnumerable<IProperty>)GetValue(PropertiesProperty);
			set => SetValue(PropertiesProperty, value);
		}

		/// <summary>
		/// The context the metadata of the properties is read in, such as the name of the view.
		/// </summary>
		public string Context
		{
			get => (string)GetValue(ContextProperty);
			set => SetValue(ContextProperty, value);
		}

		public bool ShowQuality
		{
			get => (bool)GetValue(ShowQualityProperty);
			set => SetValue(ShowQualityProperty, value);
		}

		/// <summary>
		/// The properties shown, in their order.
		/// </summary>
		public IList<IProperty> ValueProperties => _valueProperties;

		DataTemplate CreatePropertyTemplate()
		{
			var factory = new FrameworkElementFactory(typeof(PropertyControl));
			factory.SetBinding(PropertyControl.PropertyProperty, new Binding());
			factory.SetBinding(PropertyControl.ItemProperty, new Binding(nameof(Value)) { Source = this });
			factory.SetBinding(PropertyControl.ContextProperty, new Binding(nameof(Context)) { Source = this });
			factory.SetBinding(PropertyControl.ShowQualityProperty, new Binding(nameof(ShowQuality)) { Source = this });
			return new DataTemplate { VisualTree = factory };
		}

		static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((PropertiesControl)d).UpdateProperties();
		}

		static void OnPropertiesProviderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (PropertiesControl)d;
			if (e.OldValue is IPropertyProvider oldProvider)
			{
				oldProvider.NeedDoPropertiesOf -= control.OnNeedDoPropertiesOf;
			}
			if (e.NewValue is IPropertyProvider newProvider)
			{
				newProvider.NeedDoPropertiesOf += control.OnNeedDoPropertiesOf;
			}
			control.UpdateProperties();
		}

		void OnNeedDoPropertiesOf(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(UpdateProperties));
		}

		void ObserveValue(INotifyPropertyChanged value)
		{
			if (_observedValue == value)
			{
				return;
			}
			if (_observedValue != null)
			{
				PropertyChangedEventManager.RemoveHandler(_observedValue, OnValuePropertyChanged, nameof(IHaveAvailableProperties.AvailableProperties));
			}
			_observedValue = value;
			if (value != null)
			{
				PropertyChangedEventManager.AddHandler(value, OnValuePropertyChanged, nameof(IHaveAvailableProperties.AvailableProperties));
			}
		}

		void OnValuePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(UpdateProperties));
		}

		/// <summary>
		/// Reads the properties of the value again.
		/// </summary>
		public void UpdateProperties()
		{
			object value = Value;
			ObserveValue(value as INotifyPropertyChanged);
			_valueProperties.Clear();
			if (value != null)
			{
				IEnumerable<IProperty> properties = Properties ?? (PropertiesProvider != null
					? PropertiesProvider.PropertiesOf(value)
					: (value as IHaveAvailableProperties)?.AvailableProperties);
				string context = Context;
				foreach (IProperty property in properties ?? Enumerable.Empty<IProperty>())
				{
					if (property != null && !_valueProperties.Contains(property) && CommonMetadata.IsEnabled.GetValue(property.Metadata, value, context))
					{
						_valueProperties.Add(property);
					}
				}
			}
			var view = new ListCollectionView(_valueProperties.ToList());
			view.GroupDescriptions.Add(new PropertyGroupDescription(null, new DelegateConverter(p => (p as IProperty)?.GetGroupText(Value, Context) ?? string.Empty)));
			_itemsControl.ItemsSource = view;
		}

		/// <summary>
		/// The property control showing <paramref name="property"/>; null when it is not shown.
		/// </summary>
		public PropertyControl FindPropertyControl(IProperty property)
		{
			if (property == null)
			{
				return null;
			}
			_itemsControl.UpdateLayout();
			return this.AllChildren().OfType<PropertyControl>().FirstOrDefault(c => c.Property == property)
				?? this.AllChildren().OfType<PropertyControl>().FirstOrDefault(c => c.Property?.Name == property.Name);
		}

		/// <summary>
		/// Scrolls <paramref name="property"/> into view and gives its editor the keyboard focus.
		/// </summary>
		public void FocusOnPropertyPresenter(IProperty property)
		{
			FindPropertyControl(property)?.FocusValue();
		}
	}
}
