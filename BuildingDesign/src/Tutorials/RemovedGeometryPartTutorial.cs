/*
 * Registers a tutorial on subtracting parts of building geometry, unless one with the same id is
 * already in the list. The tutorial is a fixed script of chapters. Each chapter carries Czech,
 * Slovak and English comments, then steps that run ProjectViewModel commands, move the camera or
 * edit the model directly. The steps run later against the live project and read its current
 * selection, so their order decides what each convert command, cast and transform acts on.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WW.Cad.Model;
using WW.Cad.Model.Entities;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;

namespace BuildingDesign.Tutorials
{
	public static class RemovedGeometryPartTutorial
	{
		public static void Add(IList<Tutorial> tutorials)
		{
			// The id check makes repeated calls harmless: a second call returns before building
			// anything, so the list never gets two tutorials with this id.
			if (tutorials.Any(t => t.Id == "Removed geometry part"))
				return;

			var name = Helper.CreateText("Odebrání části geometrie budovy",
			                             "Odstránenie časti geometrie budovy",
			                             "Removing part of the building geometry");
			var tutorial = new Tutorial("Removed geometry part", name.Current, new DateTime(2018, 12, 12), versions: new[] { "Velnora", "Wdls", "Mimetra", "EN17037" });

			// The project-creation chapter is appended before any other, so every chapter below
			// runs after it in the tutorial.
			Helper.AppendNewProjectSimpleChapter(tutorial, "Velnora", "Wdls", "Mimetra", "EN17037");

			var startChapter = tutorial.AddChapter();
			startChapter.AddCommentCS("Začneme přidáním kvádru, jako geometrie budovy.");
			startChapter.AddCommentSK("Začneme pridaním kvádra, ako geometria budovy.");
			startChapter.AddCommentEN("Let's start by adding cuboid building geometry.");
			startChapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetOrthoCamera));
			startChapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ZoomCamera(new BoundingBox(new Vector3(0, 0, 0), new Vector3(8, 6, 8))));

			// The delegate is evaluated when the step runs, not now. It returns two opposite floor
			// corners at Y = 0, here a 12 by 10 footprint from X1 -6 to 6 and X3 -5 to 5.
			Helper.AppendAddCuboidBuildingGeometrySteps(startChapter, ch =>
				{
					var boundingBox = BuildingDesign.Project.Helper.Scene(ch.Tutorial.ProjectViewModel.Model).BoundingBox;
					return new Vector3[]
					       {
						       new Vector3(-6,0,-5),
						       new Vector3(6,0,5)
					       };
				},
				8);

			var subtractBuildingChapter = tutorial.AddChapter();
			subtractBuildingChapter.AddCommentCS("Poté nakreslíme geometrii budovy, kterou použijeme k odečtení objemu z původní geometrie.");
			subtractBuildingChapter.AddCommentSK("Potom nakreslíme geometriu budovy, ktorú použijeme na odčítanie objemu z pôvodnej geometrie.");
			subtractBuildingChapter.AddCommentEN("Then we draw the geometry of the building that we use to subtract the volume from the original geometry.");
			// These six vertices trace an L shape. One bar runs X1 -4 to -2 and X3 -5.5 to 3; the
			// other runs X1 -2 to 4 and X3 1 to 3. The base cuboid ends at X3 = -5, so the polygon
			// reaches 0.5 past that edge and the cut opens through that face.
			Helper.AppendAddPolyonBuildingGeometrySteps(subtractBuildingChapter, new Vector3[]
			{
				new Vector3(-4, 0, -5.5),
				new Vector3(-4, 0, 3),
				new Vector3(4, 0, 3),
				new Vector3(4, 0, 1),
				new Vector3(-2, 0, 1),
				new Vector3(-2, 0, -5.5),
			}, 8);


			var removeGeometryPartChapter = tutorial.AddChapter();
			removeGeometryPartChapter.AddCommentCS("Nakonec zvolíme příkaz Odebrat část geometrie.");
			removeGeometryPartChapter.AddCommentCS("Tím vznikne v budově složená geometrie.");
			removeGeometryPartChapter.AddCommentCS("Do této složené geometrie potom můžeme přidávat další součásti ve stromku projektu.");
			removeGeometryPartChapter.AddCommentSK("Nakoniec zvolíme príkaz Odobrať časť geometrie.");
			removeGeometryPartChapter.AddCommentSK("Tým vznikne v budove zložená geometrie.");
			removeGeometryPartChapter.AddCommentSK("Do tejto zloženej geometrie potom môžeme pridávať ďalšie súčasti vo stromčeku projektu.");
			removeGeometryPartChapter.AddCommentEN("Finally, we choose a command Subtract geometry.");
			removeGeometryPartChapter.AddCommentEN("This will add compound geometry to the building.");
			removeGeometryPartChapter.AddCommentEN("To this compound geometry we then can add other components in the project tree.");
			removeGeometryPartChapter.AddEmptyStep();
			// The command acts on whatever is selected when the step runs. The polygon is drawn in
			// the chapter just before, with no step between that changes the selection.
			removeGeometryPartChapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.ConvertToRemovedPart));



			var gridNodeChapter = tutorial.AddChapter();
			gridNodeChapter.AddCommentCS("V druhé ukázce zkusíme odebrat část geometrie pomocí pravidelné soustavy.");
			gridNodeChapter.AddCommentCS("Nejprve opět nakreslíme základní geometrii z které budeme odečítat.");
			gridNodeChapter.AddCommentSK("V druhej ukážke skúsime odobrať časť geometrie pomocou pravidelné sústavy.");
			gridNodeChapter.AddCommentSK("Najprv opäť nakreslíme základné geometriu z ktorej budeme odčítať.");
			gridNodeChapter.AddCommentEN("In the second example, we try to remove part of the geometry using a grid group.");
			gridNodeChapter.AddCommentEN("First we draw the base geometry from which we will subtract.");
			gridNodeChapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetPerspectiveCamera));
			// The second example sits at X1 10 to 22. That leaves a 4-unit gap from the first
			// cuboid, which ends at X1 = 6, so the two demos do not overlap.
			gridNodeChapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ZoomCamera(new BoundingBox(new Vector3(15, 0, 0), new Vector3(10, 6, 10))));
			Helper.AppendAddCuboidBuildingGeometrySteps(gridNodeChapter, ch =>
			{
				return new[]
			   {
					new Vector3(10, 0, 5),
					new Vector3(22, 0, -5),
			   };
			},
			8);


			var addGridNodeBaseChapter = tutorial.AddChapter();
			addGridNodeBaseChapter.AddCommentCS("Poté přidáme kvádr a vytvoříme z něj pravidelnou soustavu.");
			addGridNodeBaseChapter.AddCommentSK("Potom pridáme kváder a vytvoríme z neho pravidelnú sústavu.");
			addGridNodeBaseChapter.AddCommentEN("Then we add small cuboid and create a grid node from it.");
			// The small cuboid has a 2 by 1.5 footprint (X1 11 to 13, X3 3.5 to 5). It lies at Y =
			// 8, the same value passed when drawing the base cuboid, and the later shift of -2 in
			// Y moves it down into the base.
			Helper.AppendAddCuboidBuildingGeometrySteps(addGridNodeBaseChapter, ch =>
			{
				return new[]
			   {
					new Vector3(11, 8, 3.5),
					new Vector3(13, 8, 5),
			   };
			},
			2);

			// The grid node is created from the current selection, so it depends on the small
			// cuboid being selected after it is drawn.
			addGridNodeBaseChapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.CreateGridNodeObject));

			addGridNodeBaseChapter.AddUIStep(ch => ch.Tutorial.MoveCursorToPropertyChain(GridNodeFactory<Vector3>.WidthStepProperty));
			// If the first selected item is not a GridNodeFactory, the cast yields null and this
			// step throws instead of setting the value.
			addGridNodeBaseChapter.AddStep(ch => { (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as GridNodeFactory).WidthStep = 8; });
			addGridNodeBaseChapter.AddUIStep(ch => ch.Tutorial.MoveCursorToPropertyChain(GridNodeFactory<Vector3>.DepthStepProperty));
			addGridNodeBaseChapter.AddStep(ch => { (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as GridNodeFactory).DepthStep = 8.6; });

			// The cursor is only pointed at the offset property here; the next chapter performs
			// the actual shift of the selection.
			addGridNodeBaseChapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(PropertyProviders.TransformationOffsetProperty.InstanceX2_Z));

			var subtractAfterMoveChapter = tutorial.AddChapter();
			subtractAfterMoveChapter.AddCommentCS("Nakonec celou pravidelnou soustavu posuneme dolů a odebereme část původní geometrie.");
			subtractAfterMoveChapter.AddCommentSK("Nakoniec celú pravidelnú sústavu posunieme dole a odoberieme časť pôvodnej geometrie.");
			subtractAfterMoveChapter.AddCommentEN("Finally, we move the entire system down and then we remove part of the original geometry.");
			// The translation is applied to the first selected item, cast to SceneNode<Vector3>,
			// and moves it down by 2 in Y. A selection of another type makes the cast null and the
			// step throws.
			subtractAfterMoveChapter.AddStep(ch => (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as SceneNode<Vector3>).Transform(MatrixD3.Translation(0, -2, 0)));
			// The convert command runs after the move, so it subtracts the shifted grid rather
			// than the cuboid at its drawn height.
			subtractAfterMoveChapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.ConvertToRemovedPart));
			subtractAfterMoveChapter.AddEmptyStep();


			var furtherModificationsChapter = tutorial.AddChapter();
			furtherModificationsChapter.AddCommentCS("V odebírání potom můžeme dále pokračovat.");
			furtherModificationsChapter.AddCommentCS("Zkusíme ještě vykousnout válec z původní geometrie.");
			furtherModificationsChapter.AddCommentSK("V odoberanie potom môžeme ďalej pokračovať.");
			furtherModificationsChapter.AddCommentSK("Skúsime ešte vykusnúť valec z pôvodnej geometrie.");
			furtherModificationsChapter.AddCommentEN("We can then keep removing parts of building geometry.");
			furtherModificationsChapter.AddCommentEN("Let's try to subtract the cylinder from original building geometry.");
			furtherModificationsChapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetOrthoCamera));
			furtherModificationsChapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ZoomCamera(new BoundingBox(new Vector3(8, 0, -5), new Vector3(4, 4, 4))));
			// The two points differ only in X3, by 2.5, and are read when the step runs.
			Helper.AppendAddCylinderBuildingGeometrySteps(furtherModificationsChapter, ch =>
					new[]
					{
						new Vector3(8, 0, -5),
						new Vector3(8, 0, -7.5),
					},
				8);
			furtherModificationsChapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.ConvertToRemovedPart));
			// The camera is switched back to perspective only after the last subtraction has been
			// made.
			furtherModificationsChapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetPerspectiveCamera));
			furtherModificationsChapter.AddEmptyStep();

			// The tutorial is added only once every chapter has been built, so the list never
			// holds a partly built tutorial.
			tutorials.Add(tutorial);
		}

	}
}
