/*
 * Tests lookup in MetadataCollection, clones of properties with forced metadata, reflection-based
 * IProperty access, dotted sub-property paths and rank overrides in the name comparers. House
 * holds a Room, which holds an Owner, so sub-properties can be chained two levels deep.
 */
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using Xunit;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace BuildingDesign.Tests.Common
{
	public class MetadataTests
	{
		class Owner
		{
			public double Width { get; set; }
			public string Name { get; }
		}

		class DerivedOwner : Owner
		{
		}

		class Room
		{
			public Owner Inner { get; } = new Owner();
		}

		class House
		{
			public Room Room { get; } = new Room();
		}

		class Ranked
		{
			public double Alpha { get; set; }
			public double Zulu { get; set; }
		}

		[Fact]
		public void FindsTheValueOfTheNearestOwnerTypeAndContext()
		{
			var metadata = new MetadataCollection();
			Metadata.Group[metadata] = "General";
			// Values are keyed by owner type and context, and lookup takes the nearest match. A
			// DerivedOwner finds the Owner entry, a string in context "Report" finds the untyped
			// Report entry, and a lookup with no owner or context gets "General".
			Metadata.Group.SetValue(metadata, "Owner", typeof(Owner));
			Metadata.Group.SetValue(metadata, "Report", null, "Report");
			Metadata.Group.SetValue(metadata, "Owner report", typeof(Owner), "Report");

			Assert.Equal("General", Metadata.Group.GetValue(metadata));
			Assert.Equal("Owner", Metadata.Group.GetValue(metadata, new DerivedOwner()));
			Assert.Equal("Report", Metadata.Group.GetValue(metadata, "text", "Report"));
			Assert.Equal("Owner report", Metadata.Group.GetValue(metadata, new DerivedOwner(), "Report"));
			// IsEnabled is never set in this collection yet reads true.
			Assert.True(Metadata.IsEnabled.GetValue(metadata));
		}

		[Fact]
		public void ForcedMetadataOfACloneLeavesTheOriginalAlone()
		{
			IProperty property = PropertyHelper.PropertyOf<Owner>(nameof(Owner.Width), true, false, "Width");
			// Metadata written to the clone stays on the clone. Metadata set later on the original
			// still shows through the clone, as the F2 check shows.
			IProperty clone = property.CloneWithForcedMetadata();

			Metadata.Name[clone.Metadata] = "Clone width";
			Metadata.NumberFormat[property.Metadata] = "F2";

			Assert.Equal("Width", property.NameWithMetadata());
			Assert.Equal("Clone width", clone.NameWithMetadata());
			Assert.Equal("F2", Metadata.NumberFormat[clone.Metadata]);
		}

		[Fact]
		public void ReflectionPropertiesReadAndWriteAndTellReadOnly()
		{
			var owner = new Owner();
			IProperty width = PropertyHelper.PropertyOf<Owner>(nameof(Owner.Width));
			IProperty name = PropertyHelper.PropertyOf<Owner>(nameof(Owner.Name));

			width[owner] = 3.0;

			Assert.Equal(3.0, owner.Width);
			Assert.False(width.IsReadOnly(owner));
			Assert.True(name.IsReadOnly(owner));
			// For an object not of the owning type, TryGetValue is expected to return false rather
			// than throw.
			Assert.False(width.TryGetValue("not an owner", out _));
		}

		[Fact]
		public void SubPropertiesAreNamedByTheirDottedPathAndReadByTheirOwnName()
		{
			IProperty room = PropertyHelper.PropertyOf<House>(nameof(House.Room)), inner = PropertyHelper.PropertyOf<Room>(nameof(Room.Inner));
			IProperty width = PropertyHelper.PropertyOf<Owner>(nameof(Owner.Width));
			// Chaining from either end gives the same path, "Room.Inner.Width". NameWithMetadata
			// still gives only the last name.
			IProperty nested = room.SubProperty(inner).SubProperty(width);
			var comparer = new PropertiesNameComparer();
			// The rank is keyed by the plain name Width, yet it decides the order of the nested
			// path against Inner.Name.
			comparer.PropertyMap["Width"] = -1;

			Assert.Equal("Inner.Width", inner.SubProperty(width).Name);
			Assert.Equal("Room.Inner.Width", nested.Name);
			Assert.Equal("Room.Inner.Width", room.SubProperty(inner.SubProperty(width)).Name);
			Assert.Equal("Width", nested.NameWithMetadata());
			Assert.True(comparer.Compare(nested, inner.SubProperty(PropertyHelper.PropertyOf<Owner>(nameof(Owner.Name)))) < 0);
		}

		[Fact]
		public void ARankGivenThroughTheNameComparerOrdersASortByTheGroupComparer()
		{
			var properties = new List<IProperty> { PropertyHelper.PropertyOf<Ranked>(nameof(Ranked.Alpha)), PropertyHelper.PropertyOf<Ranked>(nameof(Ranked.Zulu)) };
			// The rank goes into the shared Instance, and the entry stays there after this test.
			// The sort with the group comparer is expected to honour it, putting Zulu before
			// Alpha.
			PropertiesNameComparer.Instance.PropertyMap[nameof(Ranked.Zulu)] = -1;

			properties.Sort(PropertiesGroupNameComparer.Instance);

			Assert.Equal(nameof(Ranked.Zulu), properties[0].Name);
		}
	}
}
