/*
 * A tree entry that stands for one grouped semantic under a node item: the semantic string passed
 * in is stored as its icon name and returned as Semantic, and its children come from a
 * SemanticChildren collection built for it.
 */
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene.Nodes;
using System;
using System.Collections.Generic;

namespace BuildingDesign.Project.Tree;
public class SemanticNodeItem : Item
{
    #region Constructor
    private SemanticNodeItem()
    {
    }

    public SemanticNodeItem(Item parent, string name, string iconName, bool autoExpand = true) : base(parent, iconName, iconName, autoExpand, true, true)
    {
        InitName(name);
    }
    #endregion

    public NodeItem Parent => base.Parent as NodeItem;

    /// <summary>Entspricht der Semantik der Unterelementen.</summary>
    public override string Semantic => IconName;

    protected override IList<Item> CreateChildren()
    {
        return new SemanticChildren(this);
    }

    /// <summary>
    /// Overridden with an empty body, so tag events trigger no handling for this entry.
    /// </summary>
    protected override void OnTagWeakEvent(object sender, EventArgs e)
    {
    }

    public class Activator : Item.Activator
    {
        public override object CreateObject(IDeserializationData data)
        {
            return new SemanticNodeItem();
        }
    }
}
