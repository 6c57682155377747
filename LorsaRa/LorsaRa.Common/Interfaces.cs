using System;

namespace LorsaRa.Common
{
	/// <summary>
	/// An object whose change notifications can be held back for a while.
	/// </summary>
	public interface ISuppressChangeNotifications
	{
		IDisposable SuppressChangeNotifications();
	}
}
