/*
 * Tests round trips through the XML Writer and Reader. The cases cover an object graph with shared
 * references and dynamic values, a list of a type with a private nested activator, and unknown
 * property values that are kept as exceptions. They also cover reading settings with a reused
 * reader, refusing old versions, binary lists, an OPC document package with binary data, and
 * channel lists. CreateReader registers activators in an initializer, and RoundTrip writes to a
 * memory stream, rewinds it, reads and deserializes. Problems that do not stop reading are
 * collected in the reader's Exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class SerializationTests
	{
		/// <summary>
		/// An object as the project's own classes write themselves: ISerializable, with an activator
		/// that creates it first and fills it afterwards.
		/// </summary>
		class Part : DynamicProperties, IDeserializable
		{
			public string Title { get; set; }
			public Part Owner { get; set; }
			public NotifyChangeList<Part> Parts { get; set; } = new NotifyChangeList<Part>(true);
			public int ActivatedVersion { get; private set; } = -1;

			public override void Serialize(ISerializationData data)
			{
				// Owner is written as a reference. The round trip expects the child's Owner to be
				// the very same read root, not a copy.
				data.Add(Title, nameof(Title));
				data.AddReferenceType(Owner, nameof(Owner));
				data.AddArray(Parts, nameof(Parts));
				// The base call writes the dynamic property values after this part's own members.
				base.Serialize(data);
			}

			/// <summary>
			/// The reader calls this after activation with the version being read. The first test
			/// expects it to equal Writer.CurrentVersion.
			/// </summary>
			public void OnActivated(IReader reader) => ActivatedVersion = reader.Version;

			public new class Activator : DynamicProperties.Activator
			{
				/// <summary>
				/// CreateObject returns an empty part, and FillProperties below sets its members
				/// from the same data.
				/// </summary>
				public override object CreateObject(IDeserializationData data) => new Part();

				public override void FillProperties(IDeserializationData data, object item)
				{
					var part = (Part)item;
					part.Title = data.GetPropertyValue<string>(nameof(Title));
					// The null default serves the root, which has no owner.
					part.Owner = data.GetPropertyValue<Part>(nameof(Owner), null);
					part.Parts = data.GetPropertyValue<NotifyChangeList<Part>>(nameof(Parts));
					base.FillProperties(data, item);
				}
			}
		}

		/// <summary>
		/// A preset as the project's opening presets are: its activator is private and nested.
		/// </summary>
		class Preset : ISerializable
		{
			public string Name { get; set; }

			public void Serialize(ISerializationData data) => data.Add(Name, nameof(Name));

			class Activator : IObjectActivator
			{
				/// <summary>
				/// CanFillProperties is false, so all the work happens in CreateObject and
				/// FillProperties stays empty.
				/// </summary>
				public bool CanFillProperties => false;

				public object CreateObject(IDeserializationData data) => new Preset { Name = data.GetPropertyValue<string>(nameof(Name)) };

				public void FillProperties(IDeserializationData data, object item)
				{
				}
			}
		}

		static readonly DynamicProperty Weight = DynamicProperty.Register("Tests.Serialization.Weight", 0.0);
		static readonly DynamicProperty Names = DynamicProperty.Register<NotifyChangeList<string>>("Tests.Serialization.Names", null);
		static readonly DynamicProperty Caption = DynamicProperty.Register<IMultiCulture<string>>("Tests.Serialization.Caption", null);
		/// <summary>
		/// The first test switches off SerializeValue for Hidden, so its value is not written.
		/// </summary>
		static readonly DynamicProperty Hidden = DynamicProperty.Register("Tests.Serialization.Hidden", 0);
		static readonly DynamicProperty Company = DynamicProperty.Register("Tests.Serialization.Company", "");

		static Reader CreateReader()
		{
			var reader = new Reader();
			// The initializer receives the reader, so the helpers get its Version.
			reader.Initializators.Add(r =>
			{
				LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(r.Version, r.Activators, r.XmlParsers);
				LorsaRa.Common.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
				r.Activators[typeof(Part).ToString()] = new Part.Activator();
				r.Activators.AddNotifyChangeListActivator<Part>();
				r.Activators.AddNotifyChangeListActivator<string>();
			});
			return reader;
		}

		/// <summary>
		/// The stream is rewound to 0 after writing; otherwise reading would start at its end.
		/// </summary>
		static object RoundTrip(object item, Reader reader)
		{
			var writer = new Writer();
			writer.Initializators.Add(w =>
			{
				LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(w);
				LorsaRa.Common.Helper.AddXMLSerializators(w);
			});
			using var stream = new MemoryStream();
			writer.Write(item, stream);
			stream.Position = 0;
			reader.Read(stream);
			return reader.Deserialize();
		}

		[Fact]
		public void WritesAndReadsBackAnObjectGraph()
		{
			// The flag is set on the static property, so it stays off after this test.
			Hidden.SerializeValue = false;
			var root = new Part { Title = "root" };
			var child = new Part { Title = "child", Owner = root };
			root.Parts.Add(child);
			// The same child is added twice and is expected back as two entries referring to one
			// object.
			root.Parts.Add(child);
			root.SetValue(Weight, 12.5);
			root.SetValue(Hidden, 3);
			child.SetValue(Names, new NotifyChangeList<string>(new[] { "a", "b" }));
			// Invariant wraps the text as the invariant-culture value that the IMultiCulture
			// property expects.
			child.SetValue(Caption, "caption".Invariant());

			var reader = CreateReader();
			var read = (Part)RoundTrip(root, reader);

			Assert.Empty(reader.Exceptions);
			Assert.Equal("root", read.Title);
			Assert.Equal(12.5, read.Value<double>(Weight));
			Assert.False(read.Contains(Hidden));
			Assert.Equal(2, read.Parts.Count);
			Assert.Same(read.Parts[0], read.Parts[1]);
			Assert.True(read.Parts.NotifyItemChanges);
			var readChild = read.Parts[0];
			Assert.Same(read, readChild.Owner);
			Assert.Equal(new[] { "a", "b" }, readChild.Value<NotifyChangeList<string>>(Names));
			Assert.Equal("caption", readChild.Value<IMultiCulture<string>>(Caption).Invariant);
			Assert.Equal(Writer.CurrentVersion, read.ActivatedVersion);
		}

		[Fact]
		public void ReadsAListOfAnotherAssemblysTypeThroughItsPrivateNestedActivator()
		{
			var presets = new NotifyChangeList<Preset>(new[] { new Preset { Name = "15°" }, new Preset { Name = "30°" } }, true);

			var reader = CreateReader();
			var read = Assert.IsType<NotifyChangeList<Preset>>(RoundTrip(presets, reader));

			Assert.Empty(reader.Exceptions);
			Assert.Equal(new[] { "15°", "30°" }, read.Select(preset => preset.Name));
		}

		[Fact]
		public void KeepsValuesOfUnknownPropertiesAsExceptions()
		{
			// Because of register: false the reader cannot find this property by name. Its value 5
			// is kept in the exception together with the name and the owning part.
			var unknown = DynamicProperty.Register("Tests.Serialization.Unknown", 0, register: false);
			var root = new Part { Title = "root" };
			root.SetValue(unknown, 5);

			var reader = CreateReader();
			var read = (Part)RoundTrip(root, reader);

			var exception = Assert.IsType<Reader.DynamicPropertydeserializationException>(reader.Exceptions.Single());
			Assert.Equal("Tests.Serialization.Unknown", exception.PropertyName);
			Assert.Same(read, exception.Owner);
			Assert.Equal(5, exception.Value);
		}

		[Fact]
		public void ReadsTheApplicationSettingsWithTheReaderThatReadTheUserSettings()
		{
			ApplicationSettings.Instance.AddProperty("Tests", Company);
			ApplicationSettings.Instance.SetValue(Company, "saved");
			// The settings are serialized while Company holds "saved" and then changed, so the
			// last check passes only if reading them puts "saved" back.
			var saved = new Writer().Serialize(ApplicationSettings.Instance);
			ApplicationSettings.Instance.SetValue(Company, "");
			// As the start's user settings reader: its initializer adds an activator with Add.
			var reader = new Reader();
			reader.Initializators.Add(r =>
			{
				LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(r.Version, r.Activators, r.XmlParsers);
				r.Activators.Add(typeof(ValueUserSettings<string>).ToString(), new ValueUserSettings<string>.Activator());
				r.Activators[typeof(ApplicationSettings).ToString()] = new ApplicationSettings.Activator();
				r.Activators[typeof(ApplicationSettings.Item).ToString()] = new ApplicationSettings.Item.Activator();
				r.Activators.AddListActivator<ApplicationSettings.Item>();
			});
			reader.Read(new Writer().Serialize("user".ToValueUserSettings("Name")));
			Assert.Equal("user", ((ValueUserSettings<string>)reader.Deserialize()).Value);

			reader.Read(saved);
			// Deserializing the settings writes their values into ApplicationSettings.Instance,
			// which the last assertion reads.
			reader.Deserialize();

			Assert.Empty(reader.Exceptions);
			Assert.Equal("saved", ApplicationSettings.Instance.GetValue<string>(Company));
		}

		[Fact]
		public void RefusesDocumentsOlderThanTheMinimalVersion()
		{
			// Version 3 is below the MinimalSupportedVersion of 6 set in the reader's initializer,
			// so Read throws.
			var writer = new Writer { Version = 3 };
			using var stream = new MemoryStream();
			writer.Write("text", stream);
			stream.Position = 0;
			var reader = new Reader();
			reader.Initializators.Add(r => r.MinimalSupportedVersion = 6);

			Assert.Throws<Reader.DeserializationException>(() => reader.Read(stream));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ReadsBinaryListsWrittenByBinarySerializators(bool separateBinaryData)
		{
			// With true, the binary payload goes to a separate stream that is handed to the
			// reader. With null, the values must come back from the main stream alone.
			var writer = new Writer { BinaryDataStream = separateBinaryData ? new MemoryStream() : null };
			// The writer turns each double into 8 bytes at an offset, and the activator below
			// reads 8 bytes back at the same width.
			writer.AddBinaryListSerializator<double>((value, buffer, offset) => FastBitConverter.GetBytes(value, buffer, offset), 8);
			using var stream = new MemoryStream();
			writer.Write(new List<double> { 1.5, -2.0 }, stream);
			stream.Position = 0;
			var reader = new Reader { BinaryDataStream = writer.BinaryDataStream };
			reader.Activators.AddBinaryListActivator((bytes, offset) => BitConverter.ToDouble(bytes, offset), 8);

			reader.Read(stream);

			Assert.Equal(new[] { 1.5, -2.0 }, (List<double>)reader.Deserialize());
		}

		[Fact]
		public void SavesAndOpensADocumentPackageWithItsBinaryData()
		{
			// The creator returns null, which this test never uses because it saves a document it
			// builds itself.
			var factory = new LorsaRa.Common.Documents.XMLOpcDocumentFactory(() => null, new LorsaRa.Common.Documents.DocumentType("Test", ".test"), null, null);
			LorsaRa.Common.Helper.AddXMLSerializators(factory.Writer);
			factory.Writer.AddBinaryListSerializator<double>((value, buffer, offset) => FastBitConverter.GetBytes(value, buffer, offset), 8);
			// The double list is written through this binary stream. Reopening the file is
			// expected to restore the values 0.5 and 4.0.
			factory.Writer.BinaryDataStream = new MemoryStream();
			factory.Reader.Initializators.Add(r =>
			{
				LorsaRa.Common.Helper.AddXMLActivators(r.Version, r.Activators, r.XmlParsers);
				r.Activators[typeof(LorsaRa.Common.Documents.Document<Part>).ToString()] = new LorsaRa.Common.Documents.Document<Part>.Activator();
				r.Activators[typeof(Part).ToString()] = new Part.Activator();
				r.Activators.AddNotifyChangeListActivator<Part>();
				r.Activators.AddBinaryListActivator((bytes, offset) => BitConverter.ToDouble(bytes, offset), 8);
			});
			var values = DynamicProperty.Register<List<double>>("Tests.Serialization.Values", null);
			var part = new Part { Title = "saved" };
			part.SetValue(values, new List<double> { 0.5, 4.0 });
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".test");
			try
			{
				factory.Save(new LorsaRa.Common.Documents.Document<Part>(part), new Uri(path));
				var opened = (LorsaRa.Common.Documents.Document<Part>)factory.Open(new Uri(path));

				Assert.Equal("saved", opened.Data.Title);
				Assert.Equal(new[] { 0.5, 4.0 }, opened.Data.Value<List<double>>(values));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void ChannelListsKeepTheirChannels()
		{
			var points = new ChannelList<double, string>(new[] { 1.0, 2.0 });
			points.Channels.Add(new Channel<string, int>("Tag", new List<int> { 7, 8 }));
			var writer = new Writer();
			// The channel list's own doubles go through the binary serializator. The Tag channel
			// holds a List<int>, for which the reader gets a list activator.
			writer.AddBinnaryChannelListSerializator<double, string>((value, buffer, offset) => FastBitConverter.GetBytes(value, buffer, offset), 8);
			using var stream = new MemoryStream();
			writer.Write(points, stream);
			stream.Position = 0;
			var reader = new Reader();
			reader.Activators.AddBinnaryChannelListActivator<double, string>((bytes, offset) => BitConverter.ToDouble(bytes, offset), 8);
			LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
			reader.Activators.AddListActivator<int>();

			reader.Read(stream);
			var read = (ChannelList<double, string>)reader.Deserialize();

			Assert.Equal(new[] { 1.0, 2.0 }, read);
			var tags = Assert.IsType<Channel<string, int>>(read.Channels.Channel("Tag"));
			Assert.Equal(new[] { 7, 8 }, tags.Data);
		}
	}
}
