/*
 * Groups table rows by the nearest scene ancestor that has the given semantic, and labels each
 * group with that ancestor's name and position.
 */
using System;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using System.ComponentModel;
using System.Globalization;

namespace BuildingDesign.Computations.Summary.Settings;

public class ParentSemanticGroupDescription : GroupDescription
{
    public ParentSemanticGroupDescription(string semantic)
    {
        Semantic = semantic;
    }

    public string Semantic { get; set; }

    public override object GroupNameFromItem(object item, int level, CultureInfo culture)
    {
        var semanticParent = Project.Helper.FindSemanticParent(item as SceneNode<Vector3>, Semantic);

        // A row whose node has no ancestor with this semantic gets a null group name.
        if (semanticParent is null)
            return null;

        return new ItemGroup(semanticParent, BuildingDesign.Helper.GetNameWithPosition(semanticParent));
    }
}
