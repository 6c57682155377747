/*
 * Tests DynamicProperties, objects that hold values of registered properties. The tests cover
 * reading own, inherited and default values, and which changes raise notifications. They also
 * cover changes coming up from list values, write checks, cloning by CloneBehavior, per-context
 * copies, typed fluent registration and the IProperty view of a dynamic property. Node links to a
 * parent through InheritanceParent, and Watcher records which change override each notification
 * passes through. The static properties below are registered once, so they and their listeners are
 * shared by every test in the class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using Xunit;

namespace BuildingDesign.Tests.Common
{
	public class DynamicPropertiesTests
	{
		class Node : DynamicProperties
		{
			public Node Parent { get; set; }

			/// <summary>
			/// InheritanceParent returning Parent is the link that inheritable properties follow
			/// when the node holds no value of its own.
			/// </summary>
			protected override DynamicProperties InheritanceParent => Parent;
		}

		class Watcher : DynamicProperties
		{
			public readonly List<string> Dynamic = new List<string>();
			public readonly List<string> All = new List<string>();

			/// <summary>
			/// This override gets only changes of dynamic properties. The test expects Dynamic to
			/// hold Tests.Label but not Own.
			/// </summary>
			protected override void DoOnPropertyChanged(PropertyChangedEventArgs e)
			{
				Dynamic.Add(e.Property.Name);
				base.DoOnPropertyChanged(e);
			}

			/// <summary>
			/// This override gets every change, both dynamic ones and ones raised by plain name, so
			/// All ends with Tests.Label and Own.
			/// </summary>
			protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
			{
				All.Add(e.PropertyName);
				base.DoOnPropertyChanged(e);
			}

			/// <summary>
			/// Raises a change under a plain name that has no DynamicProperty behind it.
			/// </summary>
			public void ChangeOwn() => OnPropertyChanged("Own");
		}

		/// <summary>
		/// The third argument makes Height inheritable, unlike Label. The first test shows the
		/// contrast: a child reads the parent's Height but Label's default.
		/// </summary>
		static readonly DynamicProperty Height = DynamicProperty.Register("Tests.Height", 2.5, true);
		static readonly DynamicProperty Label = DynamicProperty.Register<string>("Tests.Label", "none");
		/// <summary>
		/// Count has no default. GetValue gives the unset marker, while Value&lt;int&gt; turns it
		/// into 0.
		/// </summary>
		static readonly DynamicProperty Count = DynamicProperty.RegisterUnset<int>("Tests.Count", typeof(DynamicProperties));
		static readonly DynamicProperty Shared = DynamicProperty.Register<NotifyChangeList<string>>("Tests.Shared", null);
		/// <summary>
		/// Positive takes only values greater than or equal to 0.0. Setting -1.0 throws
		/// ArgumentOutOfRangeException, while 0.0 is kept.
		/// </summary>
		static readonly DynamicProperty Positive = DynamicProperty.Register("Tests.Positive", 1.0, false, DynamicProperty.CoerceWriteValidate(0.0, ComparisonOperators.Ge));

		[Fact]
		public void ReadsOwnThenInheritedThenDefaultValue()
		{
			var parent = new Node();
			var child = new Node { Parent = parent };
			// Neither node holds Height, so the child reads the registered default 2.5.
			Assert.Equal(2.5, child.Value<double>(Height));

			parent.SetValue(Height, 4.0);
			Assert.Equal(4.0, child.Value<double>(Height));
			// The child reads the parent's 4.0, yet Contains is false: inherited values are read
			// through, not stored in the child.
			Assert.False(child.Contains(Height));

			child.SetValue(Height, 1.0);
			Assert.Equal(1.0, child.Value<double>(Height));

			// Only inheritable properties read the parent's value.
			parent.SetValue(Label, "parent");
			Assert.Equal("none", child.Value<string>(Label));

			Assert.True(DynamicProperty.IsUnsetValue(child.GetValue(Count)));
			Assert.Equal(0, child.Value<int>(Count));
		}

		[Fact]
		public void DynamicChangesReachBothOverridesOwnOnesOnlyTheGeneralOne()
		{
			var node = new Watcher();
			var raised = new List<string>();
			node.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

			node.SetValue(Label, "a");
			node.ChangeOwn();

			Assert.Equal(new[] { "Tests.Label" }, node.Dynamic);
			Assert.Equal(new[] { "Tests.Label", "Own" }, node.All);
			Assert.Equal(new[] { "Tests.Label", "Own" }, raised);
		}

		[Fact]
		public void NotifiesChangesButNotFastOnes()
		{
			var node = new Node();
			var changes = new List<DynamicProperties.PropertyChangedEventArgs>();
			var senders = new List<object>();
			node.PropertyChanged += (s, e) => changes.Add(e as DynamicProperties.PropertyChangedEventArgs);
			// Listeners attached to the property itself get the holder node as sender.
			Label.PropertyChanged += (s, e) => senders.Add(s);

			// Only two of these four writes notify. Repeating "a" changes nothing, SetValueFast
			// stores "b" silently, and ClearValue reports the change from "b" back to the default
			// "none".
			node.SetValue(Label, "a");
			node.SetValue(Label, "a");
			node.SetValueFast(Label, "b");
			node.ClearValue(Label);

			Assert.Equal(2, changes.Count);
			Assert.Same(Label, changes[0].Property);
			Assert.Equal("none", changes[0].OldValue);
			Assert.Equal("a", changes[0].NewValue);
			Assert.Equal("b", changes[1].OldValue);
			Assert.Equal("none", changes[1].NewValue);
			Assert.Equal(new object[] { node, node }, senders);
		}

		[Fact]
		public void PassesOnChangesOfValuesAsSubPropertyChanges()
		{
			var node = new Node();
			var list = new NotifyChangeList<string>();
			// The list set as a value is watched, so changes made to the list itself reach the
			// node's listeners.
			node.SetValue(Shared, list);
			var names = new List<string>();
			node.PropertyChanged += (s, e) => names.Add(e.PropertyName);

			list.Add("x");

			// The reported name joins the property name with the list's own item path.
			Assert.Equal(new[] { "Tests.Shared.Item[Int32]" }, names);
		}

		[Fact]
		public void RejectsValuesThatFailTheWriteCheck()
		{
			var node = new Node();
			Assert.Throws<System.ArgumentOutOfRangeException>(() => node.SetValue(Positive, -1.0));
			node.SetValue(Positive, 0.0);
			Assert.Equal(0.0, node.Value<double>(Positive));
		}

		[Fact]
		public void ClonesValuesAsTheCloneBehaviorTells()
		{
			var cloned = DynamicProperty.Register<NotifyChangeList<string>>("Tests.Cloned", null);
			var notCloned = DynamicProperty.Register<string>("Tests.NotCloned", "default");
			var referenced = DynamicProperty.Register<NotifyChangeList<string>>("Tests.Referenced", null);
			// DoNotClone leaves the clone at the registered default, Reference shares the same
			// list, and the default behavior gives an equal list that is not the same object.
			notCloned.CloneBehavior = DynamicProperty.CloneBehaviorModes.DoNotClone;
			referenced.CloneBehavior = DynamicProperty.CloneBehaviorModes.Reference;
			var node = new Node();
			var list = new NotifyChangeList<string>(new[] { "a" });
			node.SetValue(cloned, list);
			node.SetValue(referenced, list);
			node.SetValue(notCloned, "set");

			var clone = (Node)node.Clone();

			var clonedList = clone.Value<NotifyChangeList<string>>(cloned);
			Assert.NotSame(list, clonedList);
			Assert.Equal(list, clonedList);
			Assert.Same(list, clone.Value<NotifyChangeList<string>>(referenced));
			Assert.Equal("default", clone.Value<string>(notCloned));
		}

		[Fact]
		public void ContextCopiesHoldTheirOwnValues()
		{
			// ForContext returns the same copy for the same context name on later calls. The copy
			// holds its value apart from Height, so Height still reads 2.5.
			var mode1 = Height.ForContext("mode1");
			var node = new Node();
			node.SetValue(mode1, 7.0);

			Assert.Same(mode1, Height.ForContext("mode1"));
			Assert.Same(Height, mode1.DefaultContextProperty);
			Assert.Equal(7.0, node.Value<double>(mode1));
			Assert.Equal(2.5, node.Value<double>(Height));
			// The context copy is found under its own name through FromName.
			Assert.Same(mode1, DynamicProperty.FromName(mode1.Name, typeof(Node), true));
		}

		[Fact]
		public void TypedPropertiesReadTypedValuesAndTakeTheirMetadataFluently()
		{
			var changed = new List<object>();
			IReadOnlyDynamicProperty<bool> flag = DynamicProperty.Register<bool>("Tests.Flag")
				.SetName("Flag")
				.SetIsEnabled(false)
				.AttachPropertyChangedListener((sender, e) => changed.Add(sender));
			var node = new Node();

			// The listener attached at registration is not called by SetValueFast, but SetValue
			// calls it with the node as sender.
			node.SetValueFast(flag, true);
			Assert.True(node.Value(flag));
			Assert.Empty(changed);
			node.SetValue((DynamicProperty)flag, false);
			Assert.False(node.Value(flag));
			Assert.Equal(new object[] { node }, changed);
			// SetIsEnabled(false) is stored in the property's metadata, where Metadata.IsEnabled
			// reads it.
			Assert.False(LorsaRa.Common.Metadata.IsEnabled[flag.Metadata]);
			Assert.Same(flag, flag.Property);
		}

		[Fact]
		public void PropertiesRegisteredAsNotDisplayedAreShownAsTheOthers()
		{
			// Although registered with displayed set to false, the property is still expected
			// among the available properties that are enabled for this node.
			var factor = DynamicProperty.RegisterUnset<double>("Tests.Factor", typeof(DynamicProperties), displayed: false);
			var project = new Node();
			project.SetValue(factor, 0.5);

			// What the properties control shows: the available properties enabled in its context.
			Assert.Contains(factor.Property, project.AvailableProperties.Where(p => LorsaRa.Common.Metadata.IsEnabled.GetValue(p.Metadata, project, null)));
		}

		[Fact]
		public void PropertyOfADynamicPropertyReadsAndWritesTheHolder()
		{
			var node = new Node();
			IProperty property = Label.Property;

			// Writing through the IProperty indexer stores the value in the node, as SetValue
			// would.
			property[node] = "via property";

			Assert.Equal("via property", node.Value<string>(Label));
			Assert.Equal(typeof(string), property.ValueType(node));
			Assert.Same(Label.Metadata, property.Metadata);
		}
	}
}
