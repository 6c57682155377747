/*
 * Declares BindingType, three byte-backed symmetry kinds, and IBindingNode, which exposes bound
 * scene nodes and a change-notifying list of binding types.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using System.Collections.Generic;

namespace BuildingDesign
{
    public enum BindingType: byte
    {
        LongitudinalSymetry,
        TraverseSymetry,
        DiagonalSymetry
    }

    public interface IBindingNode
    {
        IEnumerable<ISceneNode<Vector3>> BindingNodes { get; }
        NotifyChangeList<BindingType> BindingTypes { get; }
    }
}
