using LorsaRa.Common.Qualities;

namespace LorsaRa.Common
{
	public static partial class Metadata
	{
		/// <summary>
		/// The quality the values of the property are stored in.
		/// </summary>
		public static readonly IMetadataKey<string, IQuality> Quality = new StringMetadataKey<IQuality>(nameof(Quality));

		/// <summary>
		/// The quality the values of the property are shown in; the stored quality where none is set.
		/// </summary>
		public static readonly IMetadataKey<string, IQuality> DisplayQuality = new StringMetadataKey<IQuality>(nameof(DisplayQuality));
	}

	public static partial class Helper
	{
		/// <summary>
		/// The quality the values of a property are stored in and the quality they are shown in: the
		/// display quality of the property, else the one of its quantity in
		/// <see cref="Qualities.Helper.ContextToDisplayQuality"/>, else the stored quality.
		/// </summary>
		public static void GetQualityAndDisplayQuality(this MetadataCollection metadata, object owner, string context, out IQuality quality, out IQuality displayQuality)
		{
			ValidationHelper.ValidateNonNullArgument(metadata, nameof(metadata));
			quality = Metadata.Quality.GetValue(metadata, owner, context);
			displayQuality = Metadata.DisplayQuality.GetValue(metadata, owner, context);
			if (displayQuality == null && quality != null)
			{
				displayQuality = Qualities.Helper.ContextToDisplayQuality.TryGetValue(quality.Context, out IQuality contextQuality) ? contextQuality : quality;
			}
		}
	}
}

namespace LorsaRa.Common.Collections
{
	public partial class DynamicProperty
	{
		static partial void SetQuality(MetadataCollection metadata, object quality)
		{
			LorsaRa.Common.Metadata.Quality[metadata] = (IQuality)quality;
		}
	}
}
