namespace LorsaRa.Common.XML
{
	/// <summary>
	/// The document versions (<see cref="IReader.Version"/>) from which the stored forms changed.
	/// </summary>
	public static class SerializationBase
	{
		/// <summary>
		/// From this version products keep their materials and images apart from their appearances.
		/// </summary>
		public const int SupportMaterial = 35;
	}
}
