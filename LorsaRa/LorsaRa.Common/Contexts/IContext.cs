namespace LorsaRa.Common.Contexts
{
	/// <summary>
	/// A context that values are kept apart by, such as a computation mode, known by its id.
	/// </summary>
	public interface IContext<out T>
	{
		T Id { get; }
	}
}
