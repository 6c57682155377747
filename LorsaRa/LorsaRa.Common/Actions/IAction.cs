namespace LorsaRa.Common.Actions
{
	/// <summary>
	/// A change recorded on an <see cref="ActionStack"/> that can be undone and done again.
	/// </summary>
	public interface IAction
	{
		/// <summary>
		/// The name shown for the action.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Reverts the change; false when it could not be reverted.
		/// </summary>
		bool Undo();

		/// <summary>
		/// Applies the change again; false when it could not be applied.
		/// </summary>
		bool Redo();

		/// <summary>
		/// Whether the action can be combined with <paramref name="otherAction"/> recorded right
		/// after it, so that both are undone as one step.
		/// </summary>
		bool Equals(IAction otherAction);
	}
}
