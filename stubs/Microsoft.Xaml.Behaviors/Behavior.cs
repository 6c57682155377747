// Stand-in for Microsoft.Xaml.Behaviors (XAML behaviours for WPF): a behaviour attaches to an
// element through Interaction.Behaviors (in XAML or code) and is told when it is attached and
// detached.
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
	public abstract class Behavior : Animatable
	{
		private readonly Type _associatedType;

		protected Behavior(Type associatedType)
		{
			_associatedType = associatedType;
		}

		protected DependencyObject AssociatedObject { get; private set; }

		public void Attach(DependencyObject dependencyObject)
		{
			if (dependencyObject == AssociatedObject)
				return;
			if (AssociatedObject != null)
				throw new InvalidOperationException("The behaviour is attached to another element already.");
			if (dependencyObject != null && !_associatedType.IsInstanceOfType(dependencyObject))
				throw new InvalidOperationException($"The behaviour attaches to {_associatedType.Name}, not to {dependencyObject.GetType().Name}.");
			AssociatedObject = dependencyObject;
			OnAttached();
		}

		public void Detach()
		{
			OnDetaching();
			AssociatedObject = null;
		}

		protected virtual void OnAttached()
		{
		}

		protected virtual void OnDetaching()
		{
		}

		protected override Freezable CreateInstanceCore()
		{
			return (Freezable)Activator.CreateInstance(GetType());
		}
	}

	public abstract class Behavior<T> : Behavior where T : DependencyObject
	{
		protected Behavior() : base(typeof(T))
		{
		}

		protected new T AssociatedObject => (T)base.AssociatedObject;
	}

	/// <summary>The behaviours of one element: those added are attached to it, those removed detached.</summary>
	public sealed class BehaviorCollection : FreezableCollection<Behavior>
	{
		private readonly DependencyObject _owner;

		internal BehaviorCollection(DependencyObject owner)
		{
			_owner = owner;
			((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
		}

		/// <summary>
		/// Clear raises a Reset with null OldItems, so the cleared behaviours stay attached here,
		/// while the library's collection detaches every item on a reset; adding one behaviour
		/// twice is ignored here, where the library throws.
		/// </summary>
		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (Behavior behavior in e.OldItems)
					behavior.Detach();
			}
			if (e.NewItems != null)
			{
				foreach (Behavior behavior in e.NewItems)
					behavior.Attach(_owner);
			}
		}

		protected override Freezable CreateInstanceCore()
		{
			return new BehaviorCollection(_owner);
		}
	}

	public static class Interaction
	{
		private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
			"ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

		public static BehaviorCollection GetBehaviors(DependencyObject element)
		{
			var behaviors = (BehaviorCollection)element.GetValue(BehaviorsProperty);
			if (behaviors == null)
			{
				behaviors = new BehaviorCollection(element);
				element.SetValue(BehaviorsProperty, behaviors);
			}
			return behaviors;
		}
	}
}
