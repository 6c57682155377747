/*
 * Writes a group tree, and a product that refers to one of its groups, into a compressed data
 * source file, then reads both back in a new session. The assertions check the product's texts,
 * id, a dynamic width value and producer. They also check that the group reference resolves to the
 * very object inside the loaded tree rather than a separate copy. Open, at the end of the class,
 * registers what the writer and reader need.
 */
using System.IO;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Data;
using LorsaRa.Products;
using Xunit;

namespace BuildingDesign.Tests.Products
{
	public class ProductTests
	{
		[Fact]
		public void ProductKeepsItsValuesGroupsAndProducerThroughTheDatabaseFile()
		{
			var root = new Group(new MultiCulture<string>("All"));
			var downlights = new Group(new MultiCulture<string>("Downlights"));
			// Adding to Children sets the child's Parent, as the assertion below checks.
			root.Children.Add(downlights);
			var product = new SimpleProduct(new MultiCulture<string>("Spot"), new MultiCulture<string>("SP-1"))
			{
				Groups = new[] { downlights },
				Producer = new Company { Name = new MultiCulture<string>("Maker"), Email = new Email("info@maker.example") },
			};
			product.SetValueFast(LorsaRa.Products.Helper.WidthProperty, 0.25);
			Assert.Same(root, downlights.Parent);
			Assert.Equal(new[] { root, downlights }, root.ThisAndAllChildren().ToArray());

			var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				using (var source = Open(file))
				{
					// Root and product are stored as separate items; the product holds only a
					// reference to downlights.
					source.Store(root);
					source.Store(product);
				}
				using (var source = Open(file))
				{
					var loaded = source.Query<SimpleProduct>().Single();
					// Single() also shows the group tree is stored as one item, not as one item
					// per group.
					var loadedRoot = source.Query<Group>().Single();
					Assert.Equal("Spot", loaded.Name.CurrentOrDefault());
					Assert.Equal("SP-1", loaded.Type.CurrentOrDefault());
					// The Id survives the round trip, so the loaded product is identified as the
					// same one.
					Assert.Equal(product.Id, loaded.Id);
					Assert.Equal(0.25, loaded.Value<double>(LorsaRa.Products.Helper.WidthProperty));
					// The product's group is the very child of the loaded tree, not a copy.
					Assert.Same(loadedRoot.Children.Single(), loaded.Groups.Single());
					Assert.Same(loadedRoot, loaded.Groups.Single().Parent);
					var producer = Assert.IsType<Company>(loaded.Producer);
					Assert.Equal("Maker", producer.Name.CurrentOrDefault());
					Assert.Equal(new Email("info@maker.example"), producer.Email);
				}
			}
			finally
			{
				File.Delete(file);
			}
		}

		/// <summary>
		/// The writer gets the common serializators. The reader's initializator adds activators of
		/// the common, data and products libraries for each reader's Version.
		/// </summary>
		static CompressedXmlDataSource Open(string file)
		{
			var source = new CompressedXmlDataSource(XMLDataSourceBase.WriteFormat.Compressed, file);
			LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(source.Writer);
			LorsaRa.Common.Helper.AddXMLSerializators(source.Writer);
			source.Reader.Initializators.Add(reader =>
			{
				LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
				LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
				LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
				LorsaRa.Products.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
			});
			return source;
		}
	}
}
