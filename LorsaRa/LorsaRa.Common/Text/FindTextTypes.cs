using System;

namespace LorsaRa.Common.Text
{
	/// <summary>
	/// The kinds of text that are searched for and how they match.
	/// </summary>
	[Flags]
	public enum FindTextTypes
	{
		/// <summary>
		/// The text is compared with the argument as a whole.
		/// </summary>
		ArgumentMatch = 1,

		/// <summary>
		/// The argument matches where it is held within the text.
		/// </summary>
		Contains = 2,

		Integer = 4,

		/// <summary>
		/// An integer that may be written with group separators.
		/// </summary>
		IntegerWithGroupSeparators = 8,

		PhisFilePath = 16,

		PhisRelativeFilePath = 32,
	}
}
