using System;

namespace LorsaRa.Common.Factories
{
	/// <summary>
	/// Creates objects of one type; offered to the user by its name and description.
	/// </summary>
	public interface IFactory : INameDescription
	{
		/// <summary>
		/// The type of the objects created.
		/// </summary>
		Type ObjectType { get; }

		/// <summary>
		/// The order among the factories of one type: the lowest comes first.
		/// </summary>
		int Preference { get; }

		object CreateObject();
	}

	public interface IFactory<out T> : IFactory
	{
		new T CreateObject();
	}
}
