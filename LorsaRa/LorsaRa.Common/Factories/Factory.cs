/*
 * Factories that create objects of one type and carry a name, description and preference that
 * raise change notifications. Factory<T> keeps these values and forwards the untyped CreateObject
 * to the typed one; DelegateFactory calls a given function, and DefaultFactory calls the
 * parameterless constructor.
 */
using System;
using LorsaRa.Common.Events;

namespace LorsaRa.Common.Factories
{
	/// <summary>
	/// Base of the factories of objects of type T.
	/// </summary>
	public abstract class Factory<T> : NotifyPropertyChange, IFactory<T>
	{
		string _name;
		string _description;
		int _preference;

		protected Factory(string name, string description = null)
		{
			_name = name;
			_description = description;
		}

		public string Name
		{
			get => _name;
			// The change is raised only when the text differs by value, so setting an equal string
			// raises nothing.
			set => SetValue(nameof(Name), _name != value, value, ref _name);
		}

		public string Description
		{
			get => _description;
			set => SetValue(nameof(Description), _description != value, value, ref _description);
		}

		public int Preference
		{
			get => _preference;
			set => SetValue(nameof(Preference), _preference != value, value, ref _preference);
		}

		public virtual Type ObjectType => typeof(T);

		public abstract T CreateObject();

		object IFactory.CreateObject() => CreateObject();

		public override string ToString() => Name;
	}

	/// <summary>
	/// Creates objects by a function.
	/// </summary>
	public class DelegateFactory<T> : Factory<T>
	{
		readonly Func<T> _create;

		public DelegateFactory(string name, Func<T> create, string description = null, int preference = 0)
			: base(name, description)
		{
			ValidationHelper.ValidateNonNullArgument(create, nameof(create));
			_create = create;
			// Set through the property; with the default preference of 0 the value is unchanged
			// and no change is raised.
			Preference = preference;
		}

		public override T CreateObject() => _create();
	}

	/// <summary>
	/// Creates objects by their constructor without parameters.
	/// </summary>
	public class DefaultFactory<T> : Factory<T>
	{
		public DefaultFactory(string name, string description = null)
			: base(name, description)
		{
		}

		/// <summary>
		/// Throws when T has no public parameterless constructor.
		/// </summary>
		public override T CreateObject() => System.Activator.CreateInstance<T>();
	}
}
