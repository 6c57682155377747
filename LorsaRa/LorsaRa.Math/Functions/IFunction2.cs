namespace LorsaRa.Math.Functions
{
	/// <summary>
	/// A function of two arguments.
	/// </summary>
	public interface IFunction2<TArgument, TValue>
	{
		TValue Evaluate(TArgument x1, TArgument x2);
	}
}
