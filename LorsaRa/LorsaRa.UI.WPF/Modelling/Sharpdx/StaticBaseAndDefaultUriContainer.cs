using System;

namespace LorsaRa.Modelling.Sharpdx
{
	/// <summary>
	/// The folder that the resources of type <typeparamref name="T"/> (such as the effects of the
	/// viewers) are found in, set by the application at start.
	/// </summary>
	public static class StaticBaseAndDefaultUriContainer<T>
	{
		public static Uri StaticBaseUri { get; set; }
	}
}
