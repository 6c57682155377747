/*
 * Tests how NotifyChangeList reports changes: item changes passed up to an owner with their path,
 * indexed add and remove arguments, and suppressed changes ending in one reset. It also tests
 * culture fallback in MultiCulture. Edge raises its change through SetValue. Roof registers its
 * Edges list as a source of sub-changes, so an edge's change surfaces on the roof.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class NotifyChangeListTests
	{
		class Edge : NotifyPropertyChange
		{
			double _angle;

			public double Angle
			{
				get => _angle;
				// SetValue stores into _angle by reference and raises the change that reaches Roof
				// through its Edges list.
				set => SetValue(nameof(Angle), value, ref _angle);
			}
		}

		class Roof : NotifyPropertyChange
		{
			public Roof()
			{
				// Registering the list under the name Edges makes its changes reach Roof's
				// listeners with "Edges" leading the path.
				RegisterSubChange(true, Edges, nameof(Edges));
			}

			public NotifyChangeList<Edge> Edges { get; } = new NotifyChangeList<Edge>(true);
		}

		[Fact]
		public void PassesOnItemChangesWithTheirPath()
		{
			var roof = new Roof();
			var edge = new Edge();
			roof.Edges.Add(edge);
			var changes = new List<System.ComponentModel.PropertyChangedEventArgs>();
			roof.PropertyChanged += (s, e) => changes.Add(e);

			edge.Angle = 1.0;

			var change = Assert.IsType<SubPropertyChangedEventArgs>(Assert.Single(changes));
			// The path reads list name, item indexer, then the edge's property. SinglePropertyName
			// is null because the path has more than one step.
			Assert.Equal("Edges.Item[Int32].Angle", change.PropertyName);
			Assert.Same(roof.Edges, change.Sender);
			Assert.Null(change.SinglePropertyName());
			var last = Assert.IsType<LorsaRa.Common.Events.PropertyChangedEventArgs>(change.LastSubArguments());
			Assert.Equal(1.0, last.NewValue);
			// SubSenders gives each sender along the path, from the list down to the edge.
			Assert.Equal(new object[] { roof.Edges, edge }, change.SubSenders());
		}

		[Fact]
		public void NotifiesEachChangeAsIndexedItemsChange()
		{
			var list = new NotifyChangeList<string>(new[] { "a", "b" });
			var changes = new List<IndexedItemsChangedEventArgs<int>>();
			list.PropertyChanged += (s, e) => changes.Add((IndexedItemsChangedEventArgs<int>)e);

			list.Add("c");
			list.RemoveAt(0);

			Assert.Equal(ItemsChanges.Add, changes[0].Change);
			// "c" is appended after "a" and "b", so its index is 2. The removal then reports index
			// 0 and the removed value "a".
			Assert.Equal(2, changes[0].NewIndex);
			Assert.Equal("c", changes[0].NewValue);
			Assert.Equal(ItemsChanges.Remove, changes[1].Change);
			Assert.Equal(0, changes[1].OldIndex);
			Assert.Equal("a", changes[1].OldValue);
		}

		[Fact]
		public void SuppressedChangesEndInOneReset()
		{
			var list = new NotifyChangeList<int>();
			var actions = new List<NotifyCollectionChangedAction>();
			list.CollectionChanged += (s, e) => actions.Add(e.Action);

			// Adds inside the using raise nothing. Leaving it raises a single Reset, after which
			// both items are in the list.
			using (list.SuppressChangeNotifications())
			{
				list.Add(1);
				list.Add(2);
			}

			Assert.Equal(new[] { NotifyCollectionChangedAction.Reset }, actions);
			Assert.Equal(new[] { 1, 2 }, list);
		}

		[Fact]
		public void MultiCultureValuesFallBackToParentAndInvariantCultures()
		{
			var text = new MultiCulture<string>(new CultureInfo("cs"), "Místnost", CultureInfo.InvariantCulture, "Room");

			// cs-CZ has no entry of its own and falls back to its parent cs. de has neither, so it
			// gets the invariant "Room".
			Assert.Equal("Místnost", text[new CultureInfo("cs-CZ")]);
			Assert.Equal("Room", text[new CultureInfo("de")]);
			// The UI culture is changed only within the try and restored in finally, so later
			// tests keep theirs.
			var previous = CultureInfo.CurrentUICulture;
			try
			{
				CultureInfo.CurrentUICulture = new CultureInfo("sk");
				Assert.Equal("Room", new MultiCulture<string>(new CultureInfo("sk"), "", CultureInfo.InvariantCulture, "Room").CurrentOrDefault());
			}
			finally
			{
				CultureInfo.CurrentUICulture = previous;
			}
		}
	}
}
