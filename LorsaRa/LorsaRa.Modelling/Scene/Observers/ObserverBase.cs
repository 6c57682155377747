using LorsaRa.Common.Collections;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// A tool that watches a scene viewer host (the mouse, the cursor, the scene) while it is
	/// enabled: factories, manipulators, selectors, measurements.
	/// </summary>
	public abstract class ObserverBase<V> : DynamicProperties
		where V : struct
	{
		bool _isEnabled;
		string _message;
		ISceneViewerHost<V> _observable;
		bool _isSubscribed;

		/// <summary>
		/// The name of the tool shown to the user.
		/// </summary>
		public abstract string Name { get; }

		public bool IsEnabled
		{
			get => _isEnabled;
			set => SetValue(nameof(IsEnabled), value != _isEnabled, value, ref _isEnabled);
		}

		/// <summary>
		/// What the tool asks the user to do now; null when it asks nothing.
		/// </summary>
		public string Message
		{
			get => _message;
			set => SetValue(nameof(Message), value != _message, value, ref _message);
		}

		/// <summary>
		/// The host the tool is subscribed to; null before <see cref="Subscribe"/>.
		/// </summary>
		public ISceneViewerHost<V> Observable => _observable;

		/// <summary>
		/// True when the tool listens to the host only while it is enabled; false when it listens
		/// from <see cref="Subscribe"/> to <see cref="UnSubscribe"/>.
		/// </summary>
		protected virtual bool SubscribeOnEnabled => true;

		/// <summary>
		/// Attaches the tool to <paramref name="observable"/>; false when it is attached to a host
		/// already.
		/// </summary>
		public bool Subscribe(ISceneViewerHost<V> observable)
		{
			if (observable == null || _observable != null)
			{
				return false;
			}
			_observable = observable;
			UpdateSubscription();
			return true;
		}

		/// <summary>
		/// Detaches the tool from <paramref name="observable"/>; false when it is not attached to it.
		/// </summary>
		public bool UnSubscribe(ISceneViewerHost<V> observable)
		{
			if (observable == null || !ReferenceEquals(_observable, observable))
			{
				return false;
			}
			if (_isSubscribed)
			{
				_isSubscribed = false;
				DoUnsubscribe(observable);
			}
			_observable = null;
			return true;
		}

		/// <summary>
		/// Starts listening to the host.
		/// </summary>
		protected virtual void DoSubscribe(ISceneViewerHost<V> observable)
		{
		}

		/// <summary>
		/// Stops listening to the host.
		/// </summary>
		protected virtual void DoUnsubscribe(ISceneViewerHost<V> observable)
		{
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			if (propertyName == nameof(IsEnabled))
			{
				UpdateSubscription();
			}
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
		}

		void UpdateSubscription()
		{
			if (_observable == null)
			{
				return;
			}
			bool listen = !SubscribeOnEnabled || _isEnabled;
			if (listen && !_isSubscribed)
			{
				_isSubscribed = true;
				DoSubscribe(_observable);
			}
			else if (!listen && _isSubscribed)
			{
				_isSubscribed = false;
				DoUnsubscribe(_observable);
			}
		}
	}
}
