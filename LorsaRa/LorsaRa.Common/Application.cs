using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace LorsaRa.Common
{
	/// <summary>
	/// The log of the running program: entries and exceptions, kept in memory for error reports
	/// and written to the trace.
	/// </summary>
	public class ApplicationLog
	{
		const int MaxEntries = 1000;

		readonly List<string> _entries = new List<string>();

		public static ApplicationLog Instance { get; } = new ApplicationLog();

		public void AddEntry(string entry)
		{
			string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {entry}";
			lock (_entries)
			{
				_entries.Add(line);
				if (_entries.Count > MaxEntries)
				{
					_entries.RemoveAt(0);
				}
			}
			Trace.WriteLine(line);
		}

		public void AddException(Exception exception)
		{
			if (exception != null)
			{
				AddEntry(exception.ToString());
			}
		}

		/// <summary>
		/// The entries logged, oldest first.
		/// </summary>
		public string[] GetEntries()
		{
			lock (_entries)
			{
				return _entries.ToArray();
			}
		}
	}

	/// <summary>
	/// The name, executable and folder of the running program and the arguments it was started with.
	/// </summary>
	public class ApplicationInfo
	{
		static ApplicationInfo _instance;

		ApplicationInfo()
		{
			var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			Path = Environment.ProcessPath ?? assembly.Location;
			Folder = AppContext.BaseDirectory;
			Name = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
		}

		public static ApplicationInfo Instance => _instance ??= new ApplicationInfo();

		/// <summary>
		/// The arguments the program was started with.
		/// </summary>
		public static string[] ActivationArgs { get; private set; } = Array.Empty<string>();

		/// <summary>
		/// Keeps the arguments the program was started with.
		/// </summary>
		public static void Init(string[] args)
		{
			ActivationArgs = args ?? Array.Empty<string>();
			_instance ??= new ApplicationInfo();
		}

		public string Name { get; }

		/// <summary>
		/// The executable of the program.
		/// </summary>
		public string Path { get; }

		/// <summary>
		/// The folder of the program.
		/// </summary>
		public string Folder { get; }
	}

	/// <summary>
	/// Tells whether two items are equal.
	/// </summary>
	public delegate bool EqualityComparison<in T>(T x, T y);

	/// <summary>
	/// Comparers made of delegates.
	/// </summary>
	public static class ComparisonHelper
	{
		public static IComparer<T> ToComparer<T>(Comparison<T> comparison) => Comparer<T>.Create(comparison);

		public static IEqualityComparer<T> ToEqualityComparer<T>(EqualityComparison<T> equals, Func<T, int> hashCode = null)
		{
			return new DelegateEqualityComparer<T>(equals, hashCode ?? (item => 0));
		}

		sealed class DelegateEqualityComparer<T> : IEqualityComparer<T>
		{
			readonly EqualityComparison<T> _equals;
			readonly Func<T, int> _hashCode;

			public DelegateEqualityComparer(EqualityComparison<T> equals, Func<T, int> hashCode)
			{
				_equals = equals;
				_hashCode = hashCode;
			}

			public bool Equals(T x, T y) => _equals(x, y);

			public int GetHashCode(T obj) => _hashCode(obj);
		}
	}
}
