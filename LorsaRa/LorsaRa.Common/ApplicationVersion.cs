/*
 * Holds one published version number, its multi-culture change notes and its publication date, and
 * saves and restores them through the XML serialization interfaces. Serialize writes the three
 * values under their property names, and the nested Activator reads those same names back into the
 * constructor, so both sides must keep the names matching. FillProperties has nothing to do
 * because CreateObject already passes every value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace LorsaRa.Common
{
	/// <summary>
	/// A published version of the program with its changes.
	/// </summary>
	public class ApplicationVersion : ISerializable
	{
		public ApplicationVersion(Version version, IEnumerable<IMultiCulture<string>> changes, DateTime dateOfPublication)
		{
			Version = version;
			// A null change list becomes an empty array, and any other sequence is copied into a
			// new array, so Changes is never null.
			Changes = changes?.ToArray() ?? Array.Empty<IMultiCulture<string>>();
			DateOfPublication = dateOfPublication;
		}

		public Version Version { get; }

		public IEnumerable<IMultiCulture<string>> Changes { get; }

		public DateTime DateOfPublication { get; }

		public virtual void Serialize(ISerializationData data)
		{
			data.Add(Version, nameof(Version));
			data.AddArray(Changes.ToArray(), nameof(Changes));
			data.Add(DateOfPublication, nameof(DateOfPublication));
		}

		/// <summary>
		/// Builds <see cref="ApplicationVersion"/> objects.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public virtual object CreateObject(IDeserializationData data)
			{
				return new ApplicationVersion(
					data.GetPropertyValue<Version>(nameof(Version)),
					data.GetPropertyValue<IEnumerable<IMultiCulture<string>>>(nameof(Changes)),
					data.GetPropertyValue<DateTime>(nameof(DateOfPublication)));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}
