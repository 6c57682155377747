/*
 * Finds the nodes under a root through the FindSemanticPath overload that returns a sequence,
 * passing true as its flag. Semantic stays fixed after construction.
 */
using System;
using System.Linq;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Computations.Summary.Settings;

public abstract class SemanticPathItemsProvider : ItemsProviderBase
{
    public SemanticPathItemsProvider(string name, string groupBySemantic, string semantic) : base(name, groupBySemantic)
	{
		Semantic = semantic;
    }

    public string Semantic { get; private set; }

    public override ISceneNode<Vector3>[] GetItems(ISceneNode<Vector3> root)
    {
        return Project.Helper.FindSemanticPath(root, Semantic, true).ToArray();
    }
}
