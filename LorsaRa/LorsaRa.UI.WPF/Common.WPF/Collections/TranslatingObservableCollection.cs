using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace LorsaRa.Common.WPF.Collections
{
	/// <summary>
	/// An observable list of the items of another list, each translated by
	/// <see cref="TranslateItem"/>; changes of the other list reach <see cref="OnItemsChanged"/>,
	/// which by default translates the whole list again, and <see cref="Refresh"/> hands it a reset.
	/// Items translated to null are left out.
	/// </summary>
	public abstract class TranslatingObservableCollection<TSource, TTarget> : ObservableCollection<TTarget>
	{
		IEnumerable _items;
		int _suppressCount;

		/// <summary>
		/// Follows <paramref name="items"/>; the items are translated at once when
		/// <paramref name="translate"/> holds, else when <see cref="Refresh"/> is called.
		/// </summary>
		protected TranslatingObservableCollection(IEnumerable items, bool translate = true)
		{
			Attach(items);
			if (translate)
			{
				Refresh();
			}
		}

		/// <summary>
		/// Follows <paramref name="items"/> and starts with items translated before, as read back
		/// from a file.
		/// </summary>
		protected TranslatingObservableCollection(IEnumerable items, IEnumerable<TTarget> translatedItems)
			: base(translatedItems ?? Enumerable.Empty<TTarget>())
		{
			Attach(items);
		}

		/// <summary>
		/// The list whose items are translated; setting it translates the new list.
		/// </summary>
		public new IEnumerable Items
		{
			get { return _items; }
			set
			{
				if (ReferenceEquals(value, _items))
				{
					return;
				}
				Detach();
				Attach(value);
				OnItemsChanged(value, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}
		}

		/// <summary>
		/// The items of <see cref="Items"/> that are of the source type.
		/// </summary>
		public IEnumerable<TSource> TypedItems => _items?.OfType<TSource>() ?? Enumerable.Empty<TSource>();

		/// <summary>
		/// The item of this list that stands for <paramref name="item"/>; by default the item itself
		/// when it is one.
		/// </summary>
		public virtual TTarget TranslateItem(TSource item)
		{
			return item is TTarget target ? target : default;
		}

		/// <summary>
		/// Takes all the items again, as after a reset of <see cref="Items"/>.
		/// </summary>
		public void Refresh()
		{
			OnItemsChanged(_items, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Translates all the items again, telling the views once.
		/// </summary>
		void TranslateAll()
		{
			using (SuppressChangeNotifications())
			{
				Clear();
				foreach (TSource item in TypedItems)
				{
					TTarget translated = TranslateItem(item);
					if (translated != null)
					{
						Add(translated);
					}
				}
			}
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
			OnPropertyChanged(new PropertyChangedEventArgs(Binding.IndexerName));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Keeps the changes of this list from being told until the result is disposed.
		/// </summary>
		public IDisposable SuppressChangeNotifications()
		{
			_suppressCount++;
			return new Suppression(this);
		}

		/// <summary>
		/// Called when <see cref="Items"/> changed.
		/// </summary>
		protected virtual void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			TranslateAll();
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (_suppressCount == 0)
			{
				base.OnCollectionChanged(e);
			}
		}

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (_suppressCount == 0)
			{
				base.OnPropertyChanged(e);
			}
		}

		void Attach(IEnumerable items)
		{
			_items = items;
			if (_items is INotifyCollectionChanged notifying)
			{
				CollectionChangedEventManager.AddHandler(notifying, OnSourceCollectionChanged);
			}
		}

		void Detach()
		{
			if (_items is INotifyCollectionChanged notifying)
			{
				CollectionChangedEventManager.RemoveHandler(notifying, OnSourceCollectionChanged);
			}
			_items = null;
		}

		void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnItemsChanged(sender, e);
		}

		sealed class Suppression : IDisposable
		{
			TranslatingObservableCollection<TSource, TTarget> _collection;

			public Suppression(TranslatingObservableCollection<TSource, TTarget> collection)
			{
				_collection = collection;
			}

			public void Dispose()
			{
				if (_collection != null)
				{
					_collection._suppressCount--;
					_collection = null;
				}
			}
		}
	}
}
