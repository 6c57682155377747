using System;
using LorsaRa.Common.XML;

namespace LorsaRa.Common
{
	/// <summary>
	/// An address with a name to show for it (a used file, a help video, a data sheet).
	/// </summary>
	public interface INamedUri : IUri
	{
		string Name { get; }

		IUri Uri { get; }
	}

	/// <summary>
	/// Keeps an address as it was given, relative or absolute.
	/// </summary>
	public class UriContainer : IUri, ISerializable
	{
		public UriContainer(Uri uri)
		{
			Uri = uri;
		}

		public Uri Uri { get; }

		public Uri Value => Uri;

		public override string ToString() => Uri?.OriginalString ?? string.Empty;

		public void Serialize(ISerializationData data)
		{
			data.Add(Uri?.OriginalString, nameof(Uri));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				string text = data.GetPropertyValue<string>(nameof(Uri), null);
				return new UriContainer(text == null ? null : new Uri(text, UriKind.RelativeOrAbsolute));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// An address and its name.
	/// </summary>
	public class NamedUri : INamedUri, ISerializable
	{
		public NamedUri(IUri uri, string name)
		{
			Uri = uri;
			Name = name;
		}

		public IUri Uri { get; }

		public string Name { get; }

		public Uri Value => Uri?.Value;

		public override string ToString() => Name ?? Uri?.ToString() ?? string.Empty;

		public void Serialize(ISerializationData data)
		{
			data.Add(Uri, nameof(Uri));
			data.Add(Name, nameof(Name));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data) => new NamedUri(data.GetPropertyValue<IUri>(nameof(Uri), null), data.GetPropertyValue<string>(nameof(Name), null));

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}
