/*
 * Represents one entry of the report tree, with its child entries, its page-break flags and its
 * serialized state. The parent is not stored; it is found by searching the tree rooted at
 * Project.ReportSettings.Items and then cached. BreakPageBefore combines the item's own flags with
 * those of the nearest enabled earlier sibling, or of the parent, to decide whether the item's
 * content opens a new page. Items are written by Serialize and rebuilt by the nested Activator,
 * which starts from the empty constructor and fills every field. SortIndex orders items, and
 * GetIndexOfNodeItem derives such an index from a scene node's position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;

namespace BuildingDesign.Report;

[DebuggerDisplay("{Id} - {Name}")]
public class Item : DynamicProperties, IId<string>, IEquatable<IId<string>>, IChildren<Item>, IEnableableWritable, ISerializable, IComparable
{
	protected Item()
	{
	}

	/// <summary>
	/// Project must not be null because ParentItem and BreakPageBefore search through it. IsNew is
	/// set only here, so items rebuilt by the Activator keep it false.
	/// </summary>
	public Item(Project.Project project, string id, bool isEnabled = true, bool storeData = true, bool addToTableOfContent = true)
	{
		ValidationHelper.ValidateNonNullArgument(project, nameof(project));

		IsNew = true;
		Project = project;

		Id = id;
		_isEnabled = isEnabled;
		StoreData = storeData;

		Children = [];
		SortIndex = 100;
		AddToTableOfContent = addToTableOfContent;

		RegisterSubChanged(true, Children, nameof(Children));
	}

	public string Id { get; private set; }
	public string Name { get; set; }
	public bool IsEnabled { get => _isEnabled; set => SetValue(nameof(IsEnabled), value != _isEnabled, value, ref _isEnabled, false); }
	public bool StoreData { get; private set; }

	public NotifyChangeList<Item> Children { get; private set; }

	/// <summary>
	/// Searches every top-level item and all its descendants for the one whose Children holds this
	/// item, and caches the hit. A top-level item finds nothing, so the search runs again on every
	/// access.
	/// </summary>
	public Item ParentItem {
		get {
			if (_parentItem is null) {
				var r = Project.ReportSettings.Items;

				_parentItem = r.SelectMany(i => i.ThisAndAllChildren()).FirstOrDefault(i => i.Children.Contains(this));
			}

			return _parentItem;
		}
	}

	public object Data { get; set; }
	public DataTemplate DataTemplate { get; set; }

	public Project.Project Project { get; private set; }
	IEnumerable<Item> IChildren<Item>.Children => Children;

	public int SortIndex { get; set; }
	public bool IsExpanded { get => _isExpanded; set => SetValue(nameof(IsExpanded), _isExpanded != value, value, ref _isExpanded, false); }

	public bool HasChildren => Children.Count > 0;

	public bool StartAtNewPage { get; set; }
	/// <summary>
	/// Setting true also sets StartAtNewPage, so a whole-page item always opens its own page;
	/// setting false leaves StartAtNewPage unchanged.
	/// </summary>
	public bool NeedsWholePage {
		get => _needsWholePage;
		set {
			if (value == _needsWholePage) {
				return;
			}

			if (value) {
				StartAtNewPage = true;
			}

			_needsWholePage = value;
		}
	}

	/// <summary>
	/// Disabled items never break. The first enabled top-level item never breaks, because it starts
	/// the document. Otherwise StartAtNewPage forces a break, and failing that the neighbours
	/// decide.
	/// </summary>
	public bool BreakPageBefore {
		get {
			if (!IsEnabled) {
				return false;
			}

			if (ParentItem is null && Project.ReportSettings.Items.FirstOrDefault(i => i.IsEnabled) == this) {
				return false;
			}

			if (StartAtNewPage) {
				return true;
			}

			return DoBreakPageBefore(this, ParentItem);
		}
	}

	public bool AddToTableOfContent { get; set; }
	public bool IsNew { get; private set; }

	/// <summary>
	/// The inverse ratio property is offered only while the view mode is UseRatio, or when no view
	/// mode property is present.
	/// </summary>
	public override IEnumerable<IProperty> AvailableProperties {
		get {
			var r = base.AvailableProperties;
			if (r is null) {
				return null;
			}

			if (Contains(Helper.ViewModeProperty) && this.Value<ViewModes>(Helper.ViewModeProperty) != ViewModes.UseRatio) {
				return r.Except(Helper.InverseRatioProperty.Property);
			}

			return r;
		}
	}

	/// <summary>
	/// Identity rests on Id alone, so two items with the same Id are equal even if everything else
	/// differs.
	/// </summary>
	public bool Equals(IId<string> other)
	{
		return other.Id == Id;
	}

	public override void Serialize(ISerializationData data)
	{
		data.Add(Name, nameof(Name));
		data.Add(Id, nameof(Id));
		// Data is written only when StoreData is set; the Activator reads it back either way.
		if (StoreData) {
			data.Add(Data, nameof(Data));
		}
		data.AddValueType(StoreData, nameof(StoreData));
		data.AddValueType(IsEnabled, nameof(IsEnabled));
		data.AddValueType(IsExpanded, nameof(IsExpanded));
		data.AddValueType(AddToTableOfContent, nameof(AddToTableOfContent));
		data.AddValueType(SortIndex, nameof(SortIndex));
		data.AddValueType(StartAtNewPage, nameof(StartAtNewPage));
		data.AddValueType(NeedsWholePage, nameof(NeedsWholePage));
		data.AddArray(Children, nameof(Children));
		data.Add(Project, nameof(Project));

		base.Serialize(data);
	}

	public void SetupFrom(ISceneNode<Vector3> sceneNode)
	{
		Name = sceneNode.Name;
		IsEnabled = sceneNode.IsEnabled;
	}

	public int CompareTo(object obj)
	{
		if (obj is Item i) {
			return SortIndex.CompareTo(i.SortIndex);
		}

		throw new ArgumentException($"Can't compare {nameof(Item)} to {obj}.");
	}

	/// <summary>
	/// Root nodes get baseValue. An Area replaces baseValue with (its index + 1) * step. A
	/// Building, or a Room inside an Apartment, adds (parent's index + 1) * step to it. Every case
	/// then adds the node's own index + 1. Example: a plain node at index 2 with the default base
	/// gives 1000 + 3 = 1003.
	/// </summary>
	public static int GetIndexOfNodeItem(ISceneNode<Vector3> node, int baseValue = 1000)
	{
		ValidationHelper.ValidateNonNullArgument(node, nameof(node));

		if (node.Parent.IsNull()) {
			return baseValue;
		}

		var s = node.Semantic();
		if (s == "Area") {
			baseValue = (node.Parent.Children.IndexOf(node) + 1) * Helper.ReportItemSortIndexStep;
		} else if (s == "Building") {
			baseValue += (node.Parent.Parent.Children.IndexOf(node.Parent) + 1) * Helper.ReportItemSortIndexStep;
		} else if (s == "Room" && node.Parent.Semantic() == "Apartment") {
			baseValue += (node.Parent.Parent.Children.IndexOf(node.Parent) + 1) * Helper.ReportItemSortIndexStep;
		}

		return baseValue + node.Parent.Children.IndexOf(node) + 1;
	}

	/// <summary>
	/// Returns the ancestors ordered from the root down. It returns null, not an empty list, for a
	/// non-Item or a top-level item.
	/// </summary>
	public static List<object> GetParents(object item)
	{
		Item i = item as Item;
		if (i is null || i.ParentItem is null) {
			return null;
		}

		List<object> r = [];
		while (i.ParentItem is not null) {
			r.Add(i.ParentItem);
			i = i.ParentItem;
		}

		r.Reverse();
		return r;
	}

	protected override object DoClone(object context)
	{
		// The cached parent is cleared because the clone's place in the tree must be searched
		// anew. The clone also gets its own Children list, registered for itself.
		Item r = base.DoClone(context) as Item;
		r._parentItem = null;
		r.Children = Children.Clone() as NotifyChangeList<Item>;
		r.RegisterSubChanged(true, r.Children, nameof(Children));

		return r;
	}

	/// <summary>
	/// Siblings come from the parent's Children, or from the top-level list when there is no
	/// parent. Only the nearest enabled earlier sibling counts. If any of its descendants is
	/// enabled, there is no break. Otherwise the sibling's own or viewer whole-page flag decides.
	/// With no enabled earlier sibling, the parent's flags decide.
	/// </summary>
	private static bool DoBreakPageBefore(Item item, Item parentItem)
	{
		IList<Item> children = null;
		if (parentItem is null) {
			children = item.Project.ReportSettings.Items;
		} else {
			children = parentItem.Children;
		}

		int itemIndex = children.IndexOf(item);
		if (itemIndex >= 0) {
			for (int i = itemIndex - 1; i >= 0; i--) {
				var prevItem = children[i];
				if (prevItem.IsEnabled) {
					if (prevItem.AllChildren().Any(child => child.IsEnabled)) {
						return false;
					}

					if (prevItem.NeedsWholePage || prevItem.Value<bool>(Helper.ViewerNeedsWholePageProperty)) {
						return true;
					}

					return false;
				}
			}

			if (parentItem is not null) {
				if (parentItem.NeedsWholePage || parentItem.Value<bool>(Helper.ViewerNeedsWholePageProperty)) {
					return true;
				}

				return false;
			}
		}

		return false;
	}

	/// <summary>
	/// Restores an item in two steps: CreateObject returns an empty Item, then FillProperties sets
	/// the backing fields directly. This bypasses the change handling of IsEnabled and IsExpanded.
	/// </summary>
	public class Activator : DynamicProperties.Activator
	{
		public override object CreateObject(IDeserializationData data)
		{
			return new Item();
		}

		public override void FillProperties(IDeserializationData data, object item)
		{
			Item i = item as Item;
			i.Name = data.GetPropertyValue<string>(nameof(Name));
			i.Children = data.GetPropertyValue<NotifyChangeList<Item>>(nameof(Children));
			i.Project = data.GetPropertyValue<Project.Project>(nameof(Project));
			i.Id = data.GetPropertyValue<string>(nameof(Id));
			i._isEnabled = data.GetPropertyValue<bool>(nameof(IsEnabled));
			i.Data = data.GetPropertyValue(nameof(Data));
			i.StoreData = data.GetPropertyValue<bool>(nameof(StoreData));
			i._isExpanded = data.GetPropertyValue<bool>(nameof(IsExpanded));
			i.SortIndex = data.GetPropertyValue<int>(nameof(SortIndex));
			i.AddToTableOfContent = data.GetPropertyValue<bool>(nameof(AddToTableOfContent));
			i.Project = data.GetPropertyValue<Project.Project>(nameof(Project));
			i.StartAtNewPage = data.GetPropertyValue<bool>(nameof(StartAtNewPage));
			i._needsWholePage = data.GetPropertyValue<bool>(nameof(NeedsWholePage));

			// The restored Children list is registered here, as the constructor does for a new
			// item.
			i.RegisterSubChanged(true, i.Children);

			base.FillProperties(data, item);
		}
	}

	private bool _isExpanded = true;
	private Item _parentItem;
	private bool _isEnabled;
	private bool _needsWholePage;
}
