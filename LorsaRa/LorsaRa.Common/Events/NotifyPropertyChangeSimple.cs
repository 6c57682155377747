using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LorsaRa.Common.Events
{
	/// <summary>
	/// Base of objects that notify changes of their properties.
	/// </summary>
	public abstract class NotifyPropertyChangeSimple : INotifyPropertyChanged
	{
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Sets the field and raises the change when <paramref name="isChanged"/> holds.
		/// </summary>
		protected bool SetValue<T>(string propertyName, bool isChanged, T newValue, ref T oldValue)
		{
			if (!isChanged)
			{
				return false;
			}
			T previous = oldValue;
			oldValue = newValue;
			OnPropertyChanged(propertyName, newValue, previous);
			return true;
		}

		/// <summary>
		/// Sets the field and raises the change when the value differs from the field.
		/// </summary>
		protected bool SetValue<T>(string propertyName, T newValue, ref T oldValue)
		{
			return SetValue(propertyName, !EqualityComparer<T>.Default.Equals(newValue, oldValue), newValue, ref oldValue);
		}

		protected void OnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			DoOnPropertyChanged(propertyName, newValue, oldValue);
		}

		protected virtual void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName, newValue, oldValue));
		}

		protected void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, e);
		}
	}
}
