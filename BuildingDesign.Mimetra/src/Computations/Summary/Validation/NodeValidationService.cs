/*
 * Checks room openings for the summary validation. FindNodesForValidation collects the Area and
 * Room nodes under a root as candidates. Validate returns null for any node that is not a room.
 * For a room it returns an array, possibly empty, with one item for each opening check that fails.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Validation;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Mimetra.Properties;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Mimetra.Computations.Summary.Validation
{
    public class NodeValidationService : INodeValidationService
    {
        public ISceneNode<Vector3>[] FindNodesForValidation(ISceneNode<Vector3> root)
        {
            // The HashSet keeps a node only once, even if both searches find it.
            HashSet<ISceneNode<Vector3>> set = new HashSet<ISceneNode<Vector3>>();
            root.FindSemanticPath("Area", set, false);
            root.FindSemanticPath("Room", set, false);

            return set.ToArray();
        }

        public Item[] Validate(ProjectViewModel projectViewModel, ISceneNode<Vector3> node)
        {
            if (!node.IsRoom())
                return null;

            var openings = new List<IGeometryNode>();
            Opening.Helper.FindEnabledOpeningGeometryNodes(node, openings);
            // Room-to-room openings are removed before the checks, so they never produce
            // validation items.
            Opening.Helper.RemoveRoomToRoomOpenings(openings, node);

            var ret = new List<Item>();
            // The two checks are independent, so an opening that is both too small and too low
            // yields two items, one for each message.
            foreach (var item in openings)
            {
                if (!Helper.IsSizeOpeningValid(item))
                    ret.Add(Item.CreateValidationItem(item.Name, null, node, item, Resources.Validation_OpeningIsTooSmall));

                if (!Helper.IsPositionOpeningValid(item))
                    ret.Add(Item.CreateValidationItem(item.Name, null, node, item, Resources.Validation_OpeningIsTooLow));
            }
            return ret.ToArray();
        }
    }
}
