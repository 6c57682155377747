using System;

namespace LorsaRa.Common
{
	/// <summary>
	/// A value that stands for an address of a resource (a file, an image, a web page).
	/// </summary>
	public interface IUri
	{
		Uri Value { get; }
	}
}
