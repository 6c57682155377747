/*
 * Builds the table columns for area nodes, which the semantic-path base finds. For every given
 * node, GetProperties takes the properties that the owning provider reports and that are flagged
 * for the table editor, and places them after the scene-item name.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.PropertyDefinitions;

namespace BuildingDesign.Computations.Summary.Settings;

public class AreaItemsProvider : SemanticPathItemsProvider
{
    private BuildingDesign.PropertyProviders.BaseAndHostPropertiesProvider _owner;

    public AreaItemsProvider(string name, string groupBySemantic, string semanticPath, BuildingDesign.PropertyProviders.BaseAndHostPropertiesProvider owner) : base(name, groupBySemantic, semanticPath)
    {
        _owner = owner;
    }

    /// <summary>
    /// The ShowEditorDirectly flag is written into each property's metadata rather than into this
    /// list, so it stays with that property object wherever it is shown. Sorting comes last, so the
    /// comparer decides where Name ends up.
    /// </summary>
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

                result.AddNotContained(p);
            }
        }

        foreach(var item in result)
        {
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[item.Metadata] = true;
        }

        result.Sort(PropertiesGroupNameComparer.Instance);

        return result;
    }
}
