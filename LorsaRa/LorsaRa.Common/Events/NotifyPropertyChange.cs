using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace LorsaRa.Common.Events
{
	/// <summary>
	/// Base of objects that notify changes of their properties, pass on the changes of the sub
	/// objects registered with <see cref="RegisterSubChange"/> and can be cloned.
	/// </summary>
	public abstract class NotifyPropertyChange : INotifyPropertyChanged, ICloneable, ISuppressChangeNotifications
	{
		[NonSerialized]
		PropertyChangedEventHandler _propertyChanged;
		[NonSerialized]
		Dictionary<object, SubChange> _subChanges;
		[NonSerialized]
		int _suppressCount;
		[NonSerialized]
		bool _changedWhileSuppressed;

		public event PropertyChangedEventHandler PropertyChanged
		{
			add { _propertyChanged += value; }
			remove { _propertyChanged -= value; }
		}

		#region Set value

		// The last argument, notifyName, also passes on the changes of the new value under the
		// property's name (and stops passing on those of the old value).

		protected bool SetValue<T>(string propertyName, bool isChanged, T newValue, ref T oldValue, bool notifyName = false)
		{
			if (!isChanged)
			{
				return false;
			}
			T previous = oldValue;
			if (notifyName)
			{
				RegisterSubChange(false, previous, propertyName);
			}
			oldValue = newValue;
			if (notifyName)
			{
				RegisterSubChange(true, newValue, propertyName);
			}
			OnPropertyChanged(propertyName, newValue, previous);
			return true;
		}

		/// <summary>
		/// Sets the property that calls it.
		/// </summary>
		protected bool SetValue<T>(bool isChanged, T newValue, ref T oldValue, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			return SetValue(propertyName, isChanged, newValue, ref oldValue);
		}

		protected bool SetValue<T>(string propertyName, T newValue, ref T oldValue, bool notifyName = false)
		{
			return SetValue(propertyName, !EqualityComparer<T>.Default.Equals(newValue, oldValue), newValue, ref oldValue, notifyName);
		}

		protected bool SetValue<T>(string propertyName, bool isChanged, T newValue, T oldValue, Action<T> setter, bool notifyName = false)
		{
			if (!isChanged)
			{
				return false;
			}
			if (notifyName)
			{
				RegisterSubChange(false, oldValue, propertyName);
			}
			setter(newValue);
			if (notifyName)
			{
				RegisterSubChange(true, newValue, propertyName);
			}
			OnPropertyChanged(propertyName, newValue, oldValue);
			return true;
		}

		protected bool SetValue<T>(string propertyName, T newValue, T oldValue, Action<T> setter, bool notifyName = false)
		{
			return SetValue(propertyName, !EqualityComparer<T>.Default.Equals(newValue, oldValue), newValue, oldValue, setter, notifyName);
		}

		protected bool SetValue<T>(string propertyName, bool isChanged, T newValue, T oldValue, Action setter, bool notifyName = false)
		{
			return SetValue(propertyName, isChanged, newValue, oldValue, v => setter(), notifyName);
		}

		#endregion

		#region Notification

		protected void OnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			DoOnPropertyChanged(propertyName, newValue, oldValue);
		}

		protected void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			DoOnPropertyChanged(e);
		}

		/// <summary>
		/// Called for each change of an own property; raises the change.
		/// </summary>
		protected virtual void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			DoOnPropertyChanged(new PropertyChangedEventArgs(propertyName, newValue, oldValue));
		}

		/// <summary>
		/// Called for each change, own or of a sub object; raises <see cref="PropertyChanged"/>
		/// unless notifications are suppressed.
		/// </summary>
		protected virtual void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (_suppressCount > 0)
			{
				_changedWhileSuppressed = true;
				return;
			}
			_propertyChanged?.Invoke(this, e);
		}

		/// <summary>
		/// True while <see cref="SuppressChangeNotifications()"/> holds the notifications back.
		/// </summary>
		public bool ChangeNotificationsSuppressed => _suppressCount > 0;

		/// <summary>
		/// Holds the change notifications back until the returned object is disposed; then one
		/// reset notification is raised when something changed meanwhile.
		/// </summary>
		public IDisposable SuppressChangeNotifications()
		{
			return SuppressChangeNotifications(true);
		}

		/// <summary>
		/// Holds the change notifications back until the returned object is disposed; with
		/// <paramref name="notifyAtEnd"/> one reset notification is raised at the end when
		/// something changed meanwhile.
		/// </summary>
		public IDisposable SuppressChangeNotifications(bool notifyAtEnd)
		{
			_suppressCount++;
			return new DelegateDisposable(() =>
			{
				_suppressCount--;
				if (_suppressCount == 0 && _changedWhileSuppressed)
				{
					_changedWhileSuppressed = false;
					if (notifyAtEnd)
					{
						OnChangeNotificationsResumed();
					}
				}
			});
		}

		/// <summary>
		/// Called when notifications held back by <see cref="SuppressChangeNotifications()"/>
		/// resume after something changed.
		/// </summary>
		protected virtual void OnChangeNotificationsResumed()
		{
			DoOnPropertyChanged(new PropertyChangedEventArgs(null));
		}

		#endregion

		#region Sub changes

		sealed class SubChange
		{
			public string Name;
			public int Count;
			public PropertyChangedEventHandler PropertyHandler;
			public NotifyCollectionChangedEventHandler CollectionHandler;
		}

		/// <summary>
		/// Registers (or with <paramref name="register"/> false unregisters) the changes of
		/// <paramref name="item"/>, passed on as changes of the property <paramref name="name"/>.
		/// </summary>
		public void RegisterSubChange(bool register, object item, string name = null)
		{
			if (item == null || item is string || item.GetType().IsValueType)
			{
				return;
			}
			_subChanges ??= new Dictionary<object, SubChange>(ReferenceEqualityComparer.Instance);
			if (register)
			{
				if (_subChanges.TryGetValue(item, out SubChange existing))
				{
					existing.Count++;
					return;
				}
				var subChange = new SubChange { Name = name, Count = 1 };
				if (item is INotifyPropertyChanged notifying)
				{
					subChange.PropertyHandler = (sender, e) => OnSubChanged(sender, e, subChange.Name);
					notifying.PropertyChanged += subChange.PropertyHandler;
				}
				else if (item is INotifyCollectionChanged collection)
				{
					subChange.CollectionHandler = (sender, e) => OnSubChanged(sender, e, subChange.Name);
					collection.CollectionChanged += subChange.CollectionHandler;
				}
				else
				{
					return;
				}
				_subChanges.Add(item, subChange);
			}
			else if (_subChanges.TryGetValue(item, out SubChange subChange))
			{
				if (--subChange.Count > 0)
				{
					return;
				}
				_subChanges.Remove(item);
				if (subChange.PropertyHandler != null)
				{
					((INotifyPropertyChanged)item).PropertyChanged -= subChange.PropertyHandler;
				}
				if (subChange.CollectionHandler != null)
				{
					((INotifyCollectionChanged)item).CollectionChanged -= subChange.CollectionHandler;
				}
			}
		}

		/// <summary>
		/// The same as <see cref="RegisterSubChange"/>.
		/// </summary>
		public void RegisterSubChanged(bool register, object item, string name = null)
		{
			RegisterSubChange(register, item, name);
		}

		/// <summary>
		/// Called for a change of a registered sub object; passes it on as a
		/// <see cref="SubPropertyChangedEventArgs"/> with the name given at registration.
		/// </summary>
		protected virtual void OnSubChanged(object sender, EventArgs e, object data)
		{
			DoOnPropertyChanged(new SubPropertyChangedEventArgs(data as string, sender, e));
		}

		#endregion

		#region Clone

		public object Clone()
		{
			return DoClone(null);
		}

		/// <summary>
		/// A copy; <paramref name="deep"/> is handed to <see cref="DoClone"/> as the context.
		/// </summary>
		public object Clone(bool deep)
		{
			return DoClone(deep);
		}

		/// <summary>
		/// A copy made in <paramref name="context"/>, such as the cloning of a whole scene.
		/// </summary>
		internal object CloneInContext(object context)
		{
			return DoClone(context);
		}

		/// <summary>
		/// A member-wise copy without the listeners and the sub change registrations of this
		/// object; derived classes copy what they own.
		/// </summary>
		protected virtual object DoClone(object context)
		{
			var clone = (NotifyPropertyChange)MemberwiseClone();
			clone._propertyChanged = null;
			clone._subChanges = null;
			clone._suppressCount = 0;
			clone._changedWhileSuppressed = false;
			return clone;
		}

		#endregion
	}
}
