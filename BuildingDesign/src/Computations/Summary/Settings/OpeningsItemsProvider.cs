/*
 * Lists the opening nodes found under the "Opening" semantic, grouped by their "Room" parent.
 * GetItems drops blocks, generated nodes and factory nodes whose template is a block.
 * GetProperties merges the table-editor properties of the kept nodes, skips any property whose
 * path ends in ".Height", and adds an extrusion column.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF.PropertyDefinitions;
using System.Linq;

namespace BuildingDesign.Computations.Summary.Settings;

public class OpeningsItemsProvider : SemanticItemsProvider
{
    private BuildingDesign.PropertyProviders.BaseAndHostPropertiesProvider _owner;

    public OpeningsItemsProvider(BuildingDesign.PropertyProviders.BaseAndHostPropertiesProvider owner) : base(BuildingDesign.Properties.Resources.Openings, "Room", "Opening")
    {
        _owner = owner;
    }

    public override ISceneNode<Vector3>[] GetItems(ISceneNode<Vector3> root)
    {
        var items = base.GetItems(root);

        if (items is null)
            return null;

        return items.Where(i =>
        {
            if (Project.Helper.IsBlock(i) || LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(i))
                return false;

            // The as cast gives null for a node that is not a factory, and the IsNotNull check
            // below then lets that node through as kept.
            var factoryNode = i as SceneNodeFactory<Vector3>;

            if (factoryNode.IsNotNull() && factoryNode.Template.IsNotNull() && Project.Helper.IsBlock(factoryNode.Template))
                return false;

            return true;
        }).ToArray();
    }

    public override List<LorsaRa.Common.PropertyDefinitions.IProperty> GetProperties(IList<ISceneNode<Vector3>> items)
    {
        List<IProperty> result = new ();

        result.Add(SceneItem.NameProperty);

        foreach (var item in items)
        {
            var nodeProperties = _owner.PropertiesOf(item);

            foreach (var p in nodeProperties)
            {
                if (!BDMetadata.ShowInTableEditor[p.Metadata])
                    continue;

                string path = p.Path;

                if (path is not null && path.EndsWith(".Height"))
                    continue;

                result.AddNotContained(p);
            }
        }

        result.Sort(PropertiesGroupNameComparer.Instance);

        // The extrusion column is inserted after sorting, so it keeps second place instead of a
        // place chosen by the comparer. Index 1 is always valid because Name was added first. The
        // flag loop runs after this, so the new column gets the flag too.
        result.Insert(1, new Openings.OpeningExtrusionProperty());

        foreach (var item in result)
        {
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[item.Metadata] = true;
        }

        return result;
    }
}
