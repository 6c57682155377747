using System;

namespace LorsaRa.Common
{
	/// <summary>
	/// Argument checks that throw the framework's argument exceptions.
	/// </summary>
	public static class ValidationHelper
	{
		public static void ValidateNonNullOrEmptyArgument(string argument, string argumentName)
		{
			if (argument == null)
			{
				throw new ArgumentNullException(argumentName);
			}

			if (argument.Length == 0)
			{
				throw new ArgumentException("The argument must not be empty.", argumentName);
			}
		}
	}
}
