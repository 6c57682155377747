/*
 * Finds the nodes for a semantic under a root by having the project helper fill a hash set, so
 * each node appears at most once. The array order follows the set's enumeration.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using System.Linq;

namespace BuildingDesign.Computations.Summary.Settings;

public abstract class SemanticItemsProvider : ItemsProviderBase
{
    private string _semantic;

    public SemanticItemsProvider(string name, string groupBySemantic, string semantic) : base(name, groupBySemantic)
    {
        _semantic = semantic;
    }

    public override ISceneNode<Vector3>[] GetItems(ISceneNode<Vector3> root)
    {
        HashSet<ISceneNode<Vector3>> semanticPaths = new ();

        Project.Helper.FindSemanticPath(root, _semantic, semanticPaths);

        // Never null; an empty set gives an empty array.
        return semanticPaths.ToArray();
    }
}
