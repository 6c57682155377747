/*
 * Checks that a type with its own nested activator is written to XML and read back without being
 * registered with the reader. Only basic types are registered, through the writer's and reader's
 * initializators. Marker writes its Name, and the nested Activator builds the whole object in
 * CreateObject.
 */
using System.IO;
using LorsaRa.Common.XML;
using Xunit;

namespace BuildingDesign.Tests.Model
{
	public class ProjectFileTests
	{
		// Model classes such as roofs and circular groups of evaluated points bring their own
		// activator and are registered nowhere.
		public class Marker : ISerializable
		{
			public string Name { get; set; }

			public void Serialize(ISerializationData data) => data.Add(Name, nameof(Name));

			public class Activator : IObjectActivator
			{
				/// <summary>
				/// Name is already set in CreateObject, so FillProperties has nothing to do.
				/// </summary>
				public bool CanFillProperties => false;

				public object CreateObject(IDeserializationData data) => new Marker { Name = data.GetPropertyValue<string>(nameof(Name)) };

				public void FillProperties(IDeserializationData data, object item)
				{
				}
			}
		}

		[Fact]
		public void ATypeIsReadBackThroughItsOwnActivator()
		{
			var writer = new Writer();
			writer.Initializators.Add(w => LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(w));
			var reader = new Reader();
			reader.Initializators.Add(r => LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(r.Version, r.Activators, r.XmlParsers));
			using var stream = new MemoryStream();
			writer.Write(new Marker { Name = "roof" }, stream);
			// The stream must be rewound after writing, or the reader would start at its end.
			stream.Position = 0;
			reader.Read(stream);

			var read = Assert.IsType<Marker>(reader.Deserialize());
			Assert.Equal("roof", read.Name);
			Assert.Empty(reader.Exceptions);
		}
	}
}
