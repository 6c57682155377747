using System;
using System.Linq;
using LorsaRa.Common.Events;

namespace LorsaRa.Data
{
	/// <summary>
	/// A store of items that can be queried by their type.
	/// </summary>
	public interface IDataSource
	{
		string Name { get; }

		Version Version { get; }

		/// <summary>
		/// True when the source can be queried now.
		/// </summary>
		bool IsAvailable { get; }

		IQueryable<T> Query<T>();
	}

	/// <summary>
	/// A data source that holds a resource (a file, a loaded list) until it is closed.
	/// </summary>
	public interface IDataSourceClosable
	{
		void Close();
	}

	/// <summary>
	/// Base of the data sources: tells whether it is available and notifies when that changes.
	/// </summary>
	public abstract class DataSource : NotifyPropertyChange, IDataSource
	{
		public abstract string Name { get; }

		public abstract Version Version { get; }

		public bool IsAvailable => GetIsAvailable();

		public abstract IQueryable<T> Query<T>();

		protected abstract bool GetIsAvailable();
	}
}
