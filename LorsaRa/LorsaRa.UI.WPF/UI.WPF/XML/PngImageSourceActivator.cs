/*
 * Builds a frozen BitmapImage from a base64 PNG property for the XML deserializer. All work
 * happens in CreateObject, since FillProperties does nothing.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using LorsaRa.Common.XML;

namespace LorsaRa.UI.WPF.XML
{
	/// <summary>
	/// Reads an image written as PNG (by <see cref="LorsaRa.Common.WPF.Helper.AddXMLSerializators"/>)
	/// into a frozen <see cref="BitmapImage"/>.
	/// </summary>
	public class PngImageSourceActivator : IObjectActivator
	{
		internal const string PngName = "Png";

		public bool CanFillProperties => false;

		public object CreateObject(IDeserializationData data)
		{
			string png = data.GetPropertyValue<string>(PngName, null);
			if (string.IsNullOrEmpty(png))
			{
				return null;
			}
			var image = new BitmapImage();
			using (var stream = new MemoryStream(Convert.FromBase64String(png)))
			{
				image.BeginInit();
				// OnLoad reads the whole stream during EndInit, so the stream can be disposed
				// afterwards.
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = stream;
				image.EndInit();
			}
			// A frozen image can be used from other threads.
			image.Freeze();
			return image;
		}

		public void FillProperties(IDeserializationData data, object item)
		{
		}
	}
}
