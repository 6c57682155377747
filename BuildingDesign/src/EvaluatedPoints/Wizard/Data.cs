/*
 * Wizard data for adding one evaluated point. Its parent is the first selected custom
 * evaluated-points group; if none is selected, a new group with a factory-made observed value on
 * the evaluated points layer is added to the current building and selected. Whenever the wizard's
 * node changes, the old node is removed from that parent, and the new one gets a default name
 * before being added and reported to the project view model.
 */
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Properties;

namespace BuildingDesign.EvaluatedPoints.Wizard
{
    public class Data : BuildingDesign.Node.Wizard.Data
    {
        static Data()
        {
            // The inherited node property is labelled as a point for this type only.
            LorsaRa.Common.Metadata.Name.SetValue(BuildingDesign.Node.Wizard.Data.NodeIProperty.Metadata, Resources.Point, typeof(Data), null);
        }

        public Data(ProjectViewModel projectViewModel, ISceneNode<Vector3> areaParent)
            : base(projectViewModel, areaParent)
        {
            this.WindowTitle = Properties.Resources.NewEvaluatedPointsGroup;
        }

        public override string Context
        {
            get { return null; }
        }

        protected override ISceneNode<Vector3> GetNodeParentFromProject()
        {
            var evaluatedPoints = this.ProjectViewModel.GetEvaluatedPointsGroupFromSelectedItems().FirstOrDefault() as CustomEvaluatedPointsGroup;
            // The cast yields null for any other group type, so a selected group that is not
            // custom also leads to a new group.
            if (evaluatedPoints == null)
            {
                var project = this.ProjectViewModel.Model;
                var newPoints = new CustomEvaluatedPointsGroup(project.CreateUsingFactory<IEvaluatedPointValue>(), project.GetLayer(Project.Project.EvaluatedPointsLayerId));
                this.ProjectViewModel.CurrentBuilding.Children.Add(newPoints);
                project.SelectedItems.SetFrom(newPoints);
                return newPoints;
            }
            else
            {
                return evaluatedPoints;
            }
        }

        protected override void OnNodeChanged(ISceneNode<Vector3> oldValue, ISceneNode<Vector3> newValue)
        {
            base.OnNodeChanged(oldValue, newValue);
            if (this.NodeParent != null)
            {
                if (oldValue != null)
                {
                    // Removing the old node first leaves only the current one under the parent.
                    this.NodeParent.Children.Remove(oldValue);
                }

                if (newValue != null)
                {
                    var node = newValue as ISceneNode<Vector3>;

                    node.Name = Project.Helper.GetDefaultName(this.NodeParent, "EvaluatedPoint", Properties.Resources.Point, true);

                    this.NodeParent.Children.Add(node);
                    this.ProjectViewModel.OnNodeCreated(node);
                }
            }
        }
    }
}
