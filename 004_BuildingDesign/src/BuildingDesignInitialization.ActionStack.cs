using System;
using LorsaRa.Common.Actions;

namespace BuildingDesign
{
	public partial class BuildingDesignInitialization
	{
		/// <summary>
		/// Keeps the changes made until the result is disposed out of the undo list of the
		/// current project.
		/// </summary>
		public static IDisposable SuppressCurrentActionStack() => ActionStack.SuppressCurrent();

		/// <summary>
		/// Gathers the changes made until the result is disposed into one undo step named
		/// <paramref name="name"/> of the current project; nothing is gathered when no project is open.
		/// </summary>
		public static IDisposable BeginTransactionOnCurrentActionStack(string name)
		{
			// With no project open, SuppressCurrent gives a disposable that does nothing.
			return (IDisposable)ActionStack.Current?.BeginTransaction(name) ?? ActionStack.SuppressCurrent();
		}
	}
}
