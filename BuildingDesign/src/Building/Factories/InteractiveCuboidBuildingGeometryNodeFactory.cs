/*
 * Sets up interactive two-point drawing of a box-shaped building by borrowing the scene editor's
 * cuboid factory. While active it relabels the shared editor height field as Depth, and OnDisabled
 * restores the Height label. The two calls must pair up, or the label stays changed for every
 * editor.
 */
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;

using BuildingDesign.Project;

using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Building.Factories
{
	public class InteractiveCuboidBuildingGeometryNodeFactory : InteractiveFactory
	{
		public InteractiveCuboidBuildingGeometryNodeFactory() : base(BuildingDesign.Properties.Resources.TwoPointsCuboidBuildingGeometryFactoryName, BuildingDesign.Properties.Resources.InteractiveFactories)
		{
		}

		public override string Id => "Building_InteractiveCuboidBuildingGeometryNodeFactory";

		protected override void DoActivate()
		{
			base.DoActivate();
			Metadata.Name[EditorData<LorsaRa.Math.LinearAlgebra.Vector3>.HeightProperty.Metadata] = LorsaRa.Common.Properties.Resources.Depth;
			return;
		}

		protected override void OnDisabled(SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3> factory)
		{
			base.OnDisabled(factory);
			Metadata.Name[EditorData<LorsaRa.Math.LinearAlgebra.Vector3>.HeightProperty.Metadata] = LorsaRa.Common.Properties.Resources.Height;
			return;
		}

		protected override SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3> SelectGeometryFactory(ProjectViewModel projectViewModel)
		{
			// Takes the first cuboid factory registered with the scene editor, or null when none
			// is registered.
			var geometryFactory = projectViewModel.SceneEditor.Factories.FirstOrDefault(f => f is CuboidNodeFactory);
			return geometryFactory;
		}
	}
}
