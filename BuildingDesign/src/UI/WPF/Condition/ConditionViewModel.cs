using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using LorsaRa.Common.Containments;
using LorsaRa.Common.MVVM;

namespace BuildingDesign.UI.WPF.Condition
{
	/// <summary>
	/// Edits the bounds of an interval (of a range condition) in the default interval view.
	/// </summary>
	public class ConditionViewModel : SimpleViewModelBase<object>
	{
		public ConditionViewModel(object interval)
			: base(interval)
		{
		}

		public object FromValue
		{
			get => Bound(nameof(IIntervalWritable<double>.FromValue))?.GetValue(Model);
			set => SetBound(nameof(IIntervalWritable<double>.FromValue), value);
		}

		public object ToValue
		{
			get => Bound(nameof(IIntervalWritable<double>.ToValue))?.GetValue(Model);
			set => SetBound(nameof(IIntervalWritable<double>.ToValue), value);
		}

		protected override void OnModelChanged(object newValue, object oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			if (oldValue is INotifyPropertyChanged oldInterval)
				oldInterval.PropertyChanged -= OnIntervalPropertyChanged;
			if (newValue is INotifyPropertyChanged newInterval)
				newInterval.PropertyChanged += OnIntervalPropertyChanged;
		}

		private void OnIntervalPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnPropertyChanged(e.PropertyName);
		}

		private void SetBound(string name, object value)
		{
			PropertyInfo property = Bound(name);
			if (property == null)
				return;
			object oldValue = property.GetValue(Model);
			if (Equals(oldValue, value))
				return;
			property.SetValue(Model, Convert.ChangeType(value, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
			OnPropertyChanged(name, value, oldValue);
		}

		/// <summary>
		/// The bound of the writable interval the model is.
		/// </summary>
		private PropertyInfo Bound(string name)
		{
			Type writable = Model?.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IIntervalWritable<>));
			return writable?.GetProperty(name);
		}
	}

	/// <summary>
	/// Edits an interval value of a property; the new bounds are assigned through the editor's binding.
	/// </summary>
	public class IntervalEditorViewModel : ConditionViewModel
	{
		public IntervalEditorViewModel(object interval)
			: base(interval)
		{
		}
	}
}
