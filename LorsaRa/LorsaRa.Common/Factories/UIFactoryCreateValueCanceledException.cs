using System;

namespace LorsaRa.Common.Factories
{
	/// <summary>
	/// Tells that the user cancelled the choosing of the object a factory was asked to create.
	/// </summary>
	public class UIFactoryCreateValueCanceledException : OperationCanceledException
	{
		public UIFactoryCreateValueCanceledException()
		{
		}
	}
}
