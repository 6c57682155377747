namespace LorsaRa.Common.Contexts
{
	/// <summary>
	/// A context that values are kept apart by, such as a computation mode, known by its id and
	/// shown by its name.
	/// </summary>
	public interface IContext<out T> : IName
	{
		T Id { get; }
	}
}
