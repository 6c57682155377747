using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products.Electrical;
using BuildingDesign.Project;

namespace BuildingDesign.Velnora.Room.Wizard
{
    /// <summary>
    /// The room wizard of the plugin; every setting is inherited unchanged.
    /// </summary>
    public class Data : BuildingDesign.Room.Wizard.Data
    {
        public Data(ProjectViewModel projectViewModel, ISceneNode<Vector3> parent)
            : base(projectViewModel, parent)
        {
        }
    }
}
