/*
 * Describes one computation step: an id, a sort order, an async flag and an action that receives a
 * scene node, a Radiosity instance and a LightCalculator.
 */
using System;
using System.Diagnostics;
using LorsaRa.Common;
using LorsaRa.Lighting;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Computations
{
    [DebuggerDisplay("{Id}")]
    public class ComputationStep
    {
        /// <summary>
        /// Rejects a null or empty id and a null action. Every setter is private, so the values
        /// stay fixed after construction.
        /// </summary>
        public ComputationStep(String id, int sortOrder, bool async, Action<ISceneNode<Vector3>, Radiosity, LightCalculator> action)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(id, nameof(id));
            ValidationHelper.ValidateNonNullArgument(action, nameof(action));

            Id = id;
            SortOrder = sortOrder;
            Action = action;
            Async = async;
        }

        public String Id { get; private set; }

        public int SortOrder { get; private set; }

        public bool Async { get; private set; }

        public Action<ISceneNode<Vector3>, Radiosity, LightCalculator> Action { get; private set; }
    }
}
