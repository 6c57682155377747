namespace LorsaRa.Common.Conditions
{
	/// <summary>
	/// A condition that items are filtered by.
	/// </summary>
	public interface ICondition
	{
		/// <summary>
		/// True when the condition lets every item pass, so that no filtering is needed.
		/// </summary>
		bool IsAlwaysSatisfied();

		bool IsSatisfied(object item);

		/// <summary>
		/// Sets the condition back so that it lets every item pass.
		/// </summary>
		void Clear();
	}

	/// <summary>
	/// A condition on items of type T.
	/// </summary>
	public interface ICondition<in T> : ICondition
	{
		bool IsSatisfied(T item);
	}
}
