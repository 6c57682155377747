using System;

namespace LorsaRa.Common.Computations
{
	/// <summary>
	/// What a run function returns: whether the computation completed (Item1) and its result
	/// (Item2); a computation that did not complete gives its exception, if any, as the result.
	/// </summary>
	public class ComputationResult : Tuple<bool, object>
	{
		public ComputationResult(bool completed, object result = null)
			: base(completed, result)
		{
		}
	}
}
