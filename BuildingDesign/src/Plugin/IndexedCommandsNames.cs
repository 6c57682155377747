namespace BuildingDesign.Plugin
{
	using System;
	using System.Linq;

	/// <summary>
	/// Defines indexed commands names
	/// </summary>
	public struct IndexedCommandsNames : IEquatable<IndexedCommandsNames>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="index">Command index</param>
		/// <param name="commandsNames">Commands names</param>
		public IndexedCommandsNames(int index, params string[] commandsNames)
		{
			CommandsNames = commandsNames;
			Index = index;
		}

		/// <summary>
		/// Commands names
		/// </summary>
		public string[] CommandsNames { get; }

		/// <summary>
		/// Index
		/// </summary>
		public int Index { get; }

		/// <inheritdoc/>
		public bool Equals(IndexedCommandsNames other)
		{
			if (Index != other.Index) return false;
			
			// Null and non-null arrays differ in Length (null vs. a number), except that this
			// check alone cannot tell null from null, which the next line settles.
			if(CommandsNames?.Length != other.CommandsNames?.Length) return false;
			if((CommandsNames is null) ^ (other.CommandsNames is null)) return false;

			// Both arrays are null or both have equal length here, so indexing other.CommandsNames
			// is in range.
			if(CommandsNames != null)
			{
				for(int i = 0; i < CommandsNames.Length; ++i)
				{
					// Names are compared ordinally and in order, so the same names in a different
					// order are unequal.
					if (CommandsNames[i] != other.CommandsNames[i]) return false;
				}
			}
			
			return true;
		}
	}
}
