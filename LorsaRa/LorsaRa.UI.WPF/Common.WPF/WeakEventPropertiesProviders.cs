using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Common.WPF
{
	/// <summary>
	/// A property provider that listens to the item whose properties it last gave, to tell its
	/// users when they may have changed.
	/// </summary>
	public interface IRegisterWeakEventProvider
	{
		void RegisterWeakEvent(INotifyPropertyChanged item);

		void UnRegisterWeakEvent(INotifyPropertyChanged item);
	}

	/// <summary>
	/// Tells the available properties of items and listens weakly to the item shown: a change of
	/// it for which <see cref="FireNeedDoPropertiesOf"/> holds raises <see cref="PropertyProvider.NeedDoPropertiesOf"/>.
	/// </summary>
	public abstract class WeakEventAvailablePropertiesProvider : AvailablePropertiesProvider, IRegisterWeakEventProvider, IWeakEventListener
	{
		/// <summary>
		/// Listens to every property change of <paramref name="item"/>.
		/// </summary>
		public virtual void RegisterWeakEvent(INotifyPropertyChanged item)
		{
			PropertyChangedEventManager.AddListener(item, this, string.Empty);
		}

		public virtual void UnRegisterWeakEvent(INotifyPropertyChanged item)
		{
			PropertyChangedEventManager.RemoveListener(item, this, string.Empty);
		}

		/// <summary>
		/// Whether the change <paramref name="e"/> of <paramref name="sender"/> may change its properties.
		/// </summary>
		protected virtual bool FireNeedDoPropertiesOf(object sender, EventArgs e)
		{
			return true;
		}

		bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (FireNeedDoPropertiesOf(sender, e))
			{
				OnNeedDoPropertiesOf();
			}
			return true;
		}
	}

	/// <summary>
	/// Joins the properties of its providers and has those that listen to items
	/// (<see cref="IRegisterWeakEventProvider"/>) listen to the item whose properties it last gave.
	/// </summary>
	public class RegisterWeakEventGroupPropertiesProvider : GroupPropertiesProvider
	{
		WeakReference<INotifyPropertyChanged> _registeredItem;

		protected override void DoPropertiesOf(object item, List<IProperty> properties)
		{
			Register(item as INotifyPropertyChanged);
			base.DoPropertiesOf(item, properties);
		}

		void Register(INotifyPropertyChanged item)
		{
			INotifyPropertyChanged registered = null;
			_registeredItem?.TryGetTarget(out registered);
			if (registered == item)
			{
				return;
			}
			IRegisterWeakEventProvider[] providers = PropertyProviders.OfType<IRegisterWeakEventProvider>().ToArray();
			if (registered != null)
			{
				foreach (var provider in providers)
				{
					provider.UnRegisterWeakEvent(registered);
				}
			}
			_registeredItem = item != null ? new WeakReference<INotifyPropertyChanged>(item) : null;
			if (item != null)
			{
				foreach (var provider in providers.Where(p => !(p is IPropertyProvider propertyProvider) || propertyProvider.IsValid(item)))
				{
					provider.RegisterWeakEvent(item);
				}
			}
		}
	}
}
