using LorsaRa.Common.Qualities;

namespace LorsaRa.Common.PropertyDefinitions.Extensions
{
	/// <summary>
	/// A metadata value to set on a property with <see cref="MetadataEntryHelper.RegisterMetadata"/>.
	/// </summary>
	public interface IMetadataEntry
	{
		void SetOn(MetadataCollection metadata);
	}

	/// <summary>
	/// The display name.
	/// </summary>
	public class Name : IMetadataEntry
	{
		readonly object _name;

		public Name(object name)
		{
			_name = name;
		}

		public void SetOn(MetadataCollection metadata) => LorsaRa.Common.Metadata.Name[metadata] = _name;
	}

	/// <summary>
	/// The quality the values are stored in.
	/// </summary>
	public class Quality : IMetadataEntry
	{
		readonly IQuality _quality;

		public Quality(IQuality quality)
		{
			_quality = quality;
		}

		public void SetOn(MetadataCollection metadata) => LorsaRa.Common.Metadata.Quality[metadata] = _quality;
	}

	/// <summary>
	/// The quality the values are shown in.
	/// </summary>
	public class DisplayQuality : IMetadataEntry
	{
		readonly IQuality _quality;

		public DisplayQuality(IQuality quality)
		{
			_quality = quality;
		}

		public void SetOn(MetadataCollection metadata) => LorsaRa.Common.Metadata.DisplayQuality[metadata] = _quality;
	}

	/// <summary>
	/// The format of the numbers.
	/// </summary>
	public class NumberFormat : IMetadataEntry
	{
		readonly string _format;

		public NumberFormat(string format)
		{
			_format = format;
		}

		/// <summary>
		/// The format of numbers with <paramref name="decimals"/> decimal places.
		/// </summary>
		public static string Fractional(int decimals) => "F" + decimals;

		public void SetOn(MetadataCollection metadata) => LorsaRa.Common.Metadata.NumberFormat[metadata] = _format;
	}

	public static class MetadataEntryHelper
	{
		/// <summary>
		/// Sets <paramref name="entries"/> on the metadata of <paramref name="property"/> and returns
		/// the property.
		/// </summary>
		public static IProperty RegisterMetadata(this IProperty property, params IMetadataEntry[] entries)
		{
			foreach (var entry in entries)
			{
				entry.SetOn(property.Metadata);
			}
			return property;
		}
	}
}
