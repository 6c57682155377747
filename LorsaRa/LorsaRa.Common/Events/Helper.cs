using System;
using System.Collections.Generic;

namespace LorsaRa.Common.Events
{
	/// <summary>
	/// Reading property change arguments, also when they are wrapped as sub property changes.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The property name of the change, null for other event arguments.
		/// </summary>
		public static string PropertyName(this EventArgs e)
		{
			return (e as System.ComponentModel.PropertyChangedEventArgs)?.PropertyName;
		}

		/// <summary>
		/// The property name of a change of the sender's own property; null for a change inside a
		/// sub object.
		/// </summary>
		public static string SinglePropertyName(this EventArgs e)
		{
			if (e is SubPropertyChangedEventArgs)
			{
				return null;
			}
			return (e as System.ComponentModel.PropertyChangedEventArgs)?.PropertyName;
		}

		/// <summary>
		/// The inner arguments of a sub property change, the arguments themselves otherwise.
		/// </summary>
		public static EventArgs SubArguments(this EventArgs e)
		{
			return e is SubPropertyChangedEventArgs sub ? sub.Arguments : e;
		}

		/// <summary>
		/// The arguments of nested sub property changes, from the outermost to the innermost.
		/// </summary>
		public static IEnumerable<EventArgs> Arguments(this EventArgs e)
		{
			yield return e;
			while (e is SubPropertyChangedEventArgs sub)
			{
				e = sub.Arguments;
				yield return e;
			}
		}

		/// <summary>
		/// The innermost arguments of nested sub property changes.
		/// </summary>
		public static EventArgs LastSubArguments(this EventArgs e)
		{
			while (e is SubPropertyChangedEventArgs sub)
			{
				e = sub.Arguments;
			}
			return e;
		}

		/// <summary>
		/// The senders of nested sub property changes, from the outermost to the innermost.
		/// </summary>
		public static IEnumerable<object> SubSenders(this EventArgs e)
		{
			while (e is SubPropertyChangedEventArgs sub)
			{
				yield return sub.Sender;
				e = sub.Arguments;
			}
		}
	}
}
