using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products.Electrical;
using BuildingDesign.Room.Wizard.Factories;

namespace BuildingDesign.Velnora.Room.Wizard
{
    /// <summary>
    /// Passes 0 as the base wizard's third argument; every other setting is inherited unchanged.
    /// </summary>
    public class Data : BuildingDesign.Room.Wizard.Data
    {
        public Data(ISceneNode<Vector3> parent, RoomFactory factory)
            : base(parent, factory, 0)
        {
        }
    }
}
