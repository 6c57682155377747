/*
 * Lists solar-tube nodes found under the "SolarTube" semantic, grouped by their "Room" parent.
 * GetItems removes blocks, generated nodes and factory nodes built from a block template.
 * GetProperties puts the scene-item name first and merges in the table-editor properties that the
 * owning provider reports for each node. It then flags every column with ShowEditorDirectly and
 * sorts the list with the group-name comparer.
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

public class SolarTubesItemsProvider : SemanticItemsProvider
{
    private BuildingDesign.PropertyProviders.BaseAndHostPropertiesProvider _owner;

    public SolarTubesItemsProvider(BuildingDesign.PropertyProviders.BaseAndHostPropertiesProvider owner) : base(BuildingDesign.Properties.Resources.SolarTubes, "Room", "SolarTube")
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

            // A node that is not a factory gives null here and is kept, unless the first test
            // already removed it.
            var factoryNode = i as SceneNodeFactory<Vector3>;

            if (factoryNode.IsNotNull() && factoryNode.Template.IsNotNull() && Project.Helper.IsBlock(factoryNode.Template))
                return false;

            return true;
        }).ToArray();
    }

    public override List<LorsaRa.Common.PropertyDefinitions.IProperty> GetProperties(IList<ISceneNode<Vector3>> items)
    {
        List<IProperty> result = new ();

        result.Add(LorsaRa.Modelling.Scene.SceneItem.NameProperty);

        foreach (var item in items)
        {
            var nodeProperties = _owner.PropertiesOf(item);

            foreach (var p in nodeProperties)
            {
                if (!BDMetadata.ShowInTableEditor[p.Metadata])
                    continue;

                result.AddNotContained(p);
            }
        }

        foreach (var item in result)
        {
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[item.Metadata] = true;
        }

        // Unlike the openings provider, no column has a fixed position, so the comparer orders the
        // whole list, Name included.
        result.Sort(PropertiesGroupNameComparer.Instance);

        return result;
    }
}
