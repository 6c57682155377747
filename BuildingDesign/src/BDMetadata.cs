using LorsaRa.Common;

namespace BuildingDesign
{
	public static class BDMetadata
	{
		/// <summary>Rounding base for automatically generated iso lines. Default is -1.</summary>
		/// <seealso cref="LorsaRa.Common.StringMetadataKey&lt;TValue&gt;"/>
		public static readonly IMetadataKey<string, double> IsoLinesRoundingBase = new StringMetadataKey<double>( nameof( IsoLinesRoundingBase ), -1.0 );

		/// <summary>
		/// Off by default, so an item only shows in the table editor once this key is set to true.
		/// </summary>
		public static readonly IMetadataKey<string, bool> ShowInTableEditor = new StringMetadataKey<bool>( nameof( ShowInTableEditor ), false );

		/// <summary>
		/// The semantic declarations of the model's nodes (as the node factories name them).
		/// </summary>
		public static class SemanticDeclaration
		{
			public const string BuildingGeometry = "BuildingGeometry";
			public const string Object = "Object";
			public const string Opening = "Opening";
			public const string Wall = "Wall";
			public const string Floor = "Floor";
			public const string Ceiling = "Ceiling";
		}
	} // public static class BDMetadata
} // namespace BuildingDesign
