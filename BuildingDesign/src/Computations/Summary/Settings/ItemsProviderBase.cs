/*
 * Base for the summary-table item providers. A subclass picks the nodes under a scene root with
 * GetItems and describes their columns with GetProperties for that same set.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using System.ComponentModel;

namespace BuildingDesign.Computations.Summary.Settings;

public abstract class ItemsProviderBase
{
    public abstract ISceneNode<Vector3>[] GetItems(ISceneNode<Vector3> root);
	public abstract List<LorsaRa.Common.PropertyDefinitions.IProperty> GetProperties(IList<ISceneNode<Vector3>> items);

    public ItemsProviderBase(string name, string groupBySemantic)
    {
        Name = name;

        // A null or empty semantic leaves GroupDescription null, so no grouping is set.
        if (!string.IsNullOrEmpty(groupBySemantic))
            GroupDescription = new ParentSemanticGroupDescription(groupBySemantic);
    }

    public string Name { get; private set; }
    public GroupDescription GroupDescription { get; private set; }
}
