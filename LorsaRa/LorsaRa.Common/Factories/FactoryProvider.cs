using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Common.Factories
{
	/// <summary>
	/// The factories registered, found by the type of the objects they create.
	/// </summary>
	public class FactoryProvider
	{
		readonly List<IFactory> _factories = new List<IFactory>();
		readonly Dictionary<IFactory, Type> _registeredTypes = new Dictionary<IFactory, Type>();

		/// <summary>
		/// The factories of the application.
		/// </summary>
		public static FactoryProvider Instance { get; } = new FactoryProvider();

		/// <summary>
		/// The factories registered; a list that factories can be added to and removed from.
		/// </summary>
		public IEnumerable<IFactory> Factories => _factories;

		/// <summary>
		/// Registers <paramref name="factory"/> as a factory of <paramref name="objectType"/>, or of the
		/// type of the objects it creates when that is null; registering it again changes the type.
		/// </summary>
		public void Register(IFactory factory, Type objectType = null)
		{
			ValidationHelper.ValidateNonNullArgument(factory, nameof(factory));
			if (!_factories.Contains(factory))
			{
				_factories.Add(factory);
			}
			if (objectType != null)
			{
				_registeredTypes[factory] = objectType;
			}
		}

		/// <summary>
		/// The factories of objects of <paramref name="type"/> in the order of their preference, with
		/// <paramref name="derived"/> also those of objects of types derived from it.
		/// </summary>
		public IEnumerable<IFactory> FactoriesFor(Type type, bool derived = true)
		{
			ValidationHelper.ValidateNonNullArgument(type, nameof(type));
			return _factories.Where(f =>
			{
				var objectType = _registeredTypes.TryGetValue(f, out Type registered) ? registered : f.ObjectType;
				return objectType == type || (derived && objectType != null && type.IsAssignableFrom(objectType));
			}).OrderBy(f => f.Preference).ToArray();
		}
	}

	public static class Helper
	{
		/// <summary>
		/// Registers <paramref name="factory"/> in the factories of the application.
		/// </summary>
		public static void Register(IFactory factory) => FactoryProvider.Instance.Register(factory);

		/// <summary>
		/// Registers <paramref name="factory"/> in the factories of the application as a factory of T.
		/// </summary>
		public static void Register<T>(IFactory factory) => FactoryProvider.Instance.Register(factory, typeof(T));
	}
}
