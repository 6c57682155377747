using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LorsaRa.Common
{
	public static partial class Helper
	{
		#region Background work

		static Task<TResult> Run<TResult>(Func<TResult> function, TaskScheduler scheduler, bool longRunning, CancellationToken cancellationToken = default)
		{
			return Task.Factory.StartNew(function, cancellationToken,
				longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.None, scheduler ?? TaskScheduler.Default);
		}

		/// <summary>
		/// Runs <paramref name="function"/> with its argument on <paramref name="scheduler"/> (the
		/// thread pool when null).
		/// </summary>
		public static Task<TResult> ProcessAsync<TResult, T1>(this T1 argument1, Func<T1, TResult> function, TaskScheduler scheduler = null, bool longRunning = false)
		{
			return Run(() => function(argument1), scheduler, longRunning);
		}

		/// <summary>
		/// Runs <paramref name="action"/> with its argument on <paramref name="scheduler"/> (the
		/// thread pool when null).
		/// </summary>
		public static Task ProcessAsync<T1>(this T1 argument1, Action<T1> action, TaskScheduler scheduler = null, bool longRunning = false)
		{
			return Task.Factory.StartNew(() => action(argument1), CancellationToken.None,
				longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.None, scheduler ?? TaskScheduler.Default);
		}

		/// <summary>
		/// Runs <paramref name="function"/> with its argument in the background until it ends or
		/// <paramref name="cancellationToken"/> cancels it.
		/// </summary>
		public static Task<TResult> ProcessAsync<TResult, T1>(this T1 argument1, Func<T1, TResult> function, CancellationToken cancellationToken)
		{
			return Run(() => function(argument1), TaskScheduler.Default, false, cancellationToken);
		}

		public static Task<TResult> ProcessAsync<TResult, T1, T2>(this T1 argument1, Func<T1, T2, TResult> function, T2 argument2, TaskScheduler scheduler = null, bool longRunning = false)
		{
			return Run(() => function(argument1, argument2), scheduler, longRunning);
		}

		public static Task<TResult> ProcessAsync<TResult, T1, T2, T3>(this T1 argument1, Func<T1, T2, T3, TResult> function, T2 argument2, T3 argument3, TaskScheduler scheduler = null, bool longRunning = false)
		{
			return Run(() => function(argument1, argument2, argument3), scheduler, longRunning);
		}

		public static Task<TResult> ProcessAsync<TResult, T1, T2, T3, T4>(this T1 argument1, Func<T1, T2, T3, T4, TResult> function, T2 argument2, T3 argument3, T4 argument4, TaskScheduler scheduler = null, bool longRunning = false)
		{
			return Run(() => function(argument1, argument2, argument3, argument4), scheduler, longRunning);
		}

		#endregion

		#region Binary files

		public static void SkipInt32(BinaryReader reader) => reader.ReadInt32();

		public static void SkipDouble(BinaryReader reader) => reader.ReadDouble();

		/// <summary>
		/// A text ended by a zero byte.
		/// </summary>
		public static string ReadCString(BinaryReader reader)
		{
			var bytes = new System.Collections.Generic.List<byte>();
			for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
			{
				bytes.Add(b);
			}
			return Encoding.UTF8.GetString(bytes.ToArray());
		}

		/// <summary>
		/// Three doubles: x, y and z.
		/// </summary>
		public static void Deserialize3DVector(BinaryReader reader, ref double x, ref double y, ref double z)
		{
			x = reader.ReadDouble();
			y = reader.ReadDouble();
			z = reader.ReadDouble();
		}

		/// <summary>
		/// The number of texts followed by the texts, each ended by a zero byte.
		/// </summary>
		public static void DeserializeStringArray(BinaryReader reader, ref string[] array)
		{
			int count = reader.ReadInt32();
			array = new string[count];
			for (int i = 0; i < count; i++)
			{
				array[i] = ReadCString(reader);
			}
		}

		/// <summary>
		/// The number of doubles followed by the doubles.
		/// </summary>
		public static void DeserializeDoubleArray(BinaryReader reader, ref double[] array)
		{
			int count = reader.ReadInt32();
			array = new double[count];
			for (int i = 0; i < count; i++)
			{
				array[i] = reader.ReadDouble();
			}
		}

		#endregion
	}
}
