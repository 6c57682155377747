using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using LorsaRa.Common.XML;
using LorsaRa.UI.WPF.XML;

namespace LorsaRa.Common.WPF
{
	/// <summary>
	/// The serialization of the WPF values kept in documents and settings: images, written as PNG.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The bitmap types written as PNG; they are read back as <see cref="BitmapImage"/>.
		/// </summary>
		static readonly Type[] BitmapTypes =
		{
			typeof(BitmapImage), typeof(WriteableBitmap), typeof(RenderTargetBitmap), typeof(CachedBitmap),
			typeof(CroppedBitmap), typeof(FormatConvertedBitmap), typeof(TransformedBitmap), typeof(ColorConvertedBitmap),
		};

		public static void AddXMLSerializators(IWriter writer)
		{
			ValidationHelper.ValidateNonNullArgument(writer, nameof(writer));
			var serializator = new PngImageSourceSerializator();
			foreach (Type type in BitmapTypes)
			{
				writer.Serializators[type] = serializator;
			}
		}

		public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			ValidationHelper.ValidateNonNullArgument(activators, nameof(activators));
			var activator = new PngImageSourceActivator();
			foreach (Type type in BitmapTypes)
			{
				activators[type.FullName] = activator;
			}
		}

		/// <summary>
		/// Writes a bitmap as the PNG of its pixels.
		/// </summary>
		sealed class PngImageSourceSerializator : ISerializator
		{
			public void Serialize(object item, ISerializationData data)
			{
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create((BitmapSource)item));
				using (var stream = new MemoryStream())
				{
					encoder.Save(stream);
					data.Add(Convert.ToBase64String(stream.ToArray()), PngImageSourceActivator.PngName);
				}
			}
		}
	}
}
