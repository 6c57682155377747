namespace LorsaRa.Common.XML
{
	/// <summary>
	/// The element and attribute names of the document format that <see cref="Writer"/> writes and
	/// <see cref="Reader"/> reads: a root element with the version, one element a value, with the
	/// value's type, its name within its owner, and an id for objects that are referred to again.
	/// </summary>
	internal static class Names
	{
		public const string Root = "Data";
		public const string Version = "Version";
		public const string Property = "P";
		public const string Item = "I";
		public const string Entry = "E";
		public const string Key = "K";
		public const string Value = "V";
		public const string Name = "_n";
		public const string Type = "_t";
		public const string Id = "_id";
		public const string Ref = "_ref";
		public const string Null = "_null";
		public const string Binary = "_bin";
		public const string Count = "_c";
		public const string Offset = "_off";
		public const string Length = "_len";
	}
}
