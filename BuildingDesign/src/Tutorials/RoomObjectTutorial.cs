/*
 * Registers a tutorial on room parts, unless one with the same id is already in the list. Add
 * builds the first room. Private helpers then each append one chapter: adding a cuboid to the
 * room, cutting a strip out of it, and, after a larger room is added, an inner room, a cutout and
 * a window. Add calls these helpers in a fixed order. Later chapters find the rooms made by
 * earlier ones through CurrentRoom, the node selection or a semantic-path search, so that order
 * must be kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;

namespace BuildingDesign.Tutorials
{
	public static class RoomObjectTutorial
	{
		public static void Add(IList<Tutorial> tutorials)
		{
			// The id check makes repeated calls harmless; a second call adds nothing.
			if (tutorials.Any(t => t.Id == "RoomObjects"))
				return;

			// The name pairs each culture with its text: Czech, the invariant culture for English,
			// and Slovak. Current supplies the title passed to the tutorial.
			var name = new MultiCulture<string>(new CultureInfo("cs"), "Součásti místnosti", CultureInfo.InvariantCulture, "Room parts", new CultureInfo("sk"), "Súčasti miestnosti");
			var tutorial = new Tutorial("RoomObjects", name.Current, new DateTime(2017, 4, 1), versions: new[] { "Velnora", "Wdls", "Mimetra", "EN17037" });

			Helper.AppendNewProjectChapter(tutorial, "Velnora", "Wdls", "Mimetra", "EN17037");

			// The first value, 2.8, matches the 2.8 upward shift applied later to lift the drawn
			// cuboid to the ceiling.
			var chapter0 = Helper.AppendAddRoomChapterWithoutComments(tutorial, 2.8, 10, 8);
			chapter0.AddCommentCS("Nejprve přidáme do projektu jednoduchou místnost.");
			chapter0.AddCommentSK("Najprv pridáme do projektu jednoduchú miestnosť.");
			chapter0.AddCommentEN("First, we add simple room to the project.");

			// The helpers and the second room chapter are appended in this order, so the outer
			// room exists before the inner room, the cutout and the window that refer to it.
			AppendRoomObjectChapter(tutorial);
			AppendRoomCutoutChapter(tutorial);
			// The chapter is created first and its comments are attached afterwards, so they
			// belong to this outer-room chapter rather than to the next one.
			var chapter2 = Helper.AppendAddRoomChapterWithoutComments(tutorial, 5, 20, 10);
			chapter2.AddCommentCS("Odebírání části místnosti si ukážeme ještě jednou.");
			chapter2.AddCommentCS("Tentokrát vytvoříme model místnosti, která je uvnitř jiné místnosti.");
			chapter2.AddCommentCS("Začneme přidáním velké, vnější místnosti.");
			chapter2.AddCommentSK("Odoberanie časti miestnosti si ukážeme ešte raz.");
			chapter2.AddCommentSK("Tentoraz vytvoríme model miestnosti, ktorá je vo vnútri inej miestnosti.");
			chapter2.AddCommentSK("Začneme pridaním veľké, vonkajšie miestnosti.");
			chapter2.AddCommentEN("We will try removing part of the room geometry one more time.");
			chapter2.AddCommentEN("This time we create a room, which is inside another room.");
			chapter2.AddCommentEN("We start by adding a large, outer room.");
			AddSmallRoom(tutorial);
			AppendCutoutStep(tutorial);
			AddOpeningToInnerRoom(tutorial);

			tutorials.Add(tutorial);
		}

		private static void AppendRoomObjectChapter(Tutorial tutorial)
		{
			var chapter1 = tutorial.AddChapter();
			chapter1.AddCommentCS("Nyní nakreslíme kvádr, který poté přidáme k geometrii místnosti.");
			chapter1.AddCommentCS("Kvádr nakreslíme na podlahu místnosti a poté ho posuneme do výšky stropu.");
			chapter1.AddCommentSK("Teraz nakreslíme kváder, ktorý potom pridáme k geometrii miestnosti.");
			chapter1.AddCommentSK("Kváder nakreslíme na podlahu miestnosti a potom ho posunieme do výšky stropu.");
			chapter1.AddCommentEN("Now we draw a cuboid, which we then add to the geometry of the room.");
			chapter1.AddCommentEN("We will draw the cuboid on the floor of the room and then move it to the ceiling level.");
			// The footprint is read from the current room when the step runs. It is a strip 1 unit
			// wide along the room's minimum X1 edge that spans the room's full X3 depth, at floor
			// level.
			Helper.AppendDrawCuboidSteps(chapter1, ch =>
			{
				var roomBB = ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox;
				return new[]
				{
					new Vector3(roomBB.MinCorner.X1, 0, roomBB.MaxCorner.X3),
					new Vector3(roomBB.MinCorner.X1 + 1, 0, roomBB.MinCorner.X3),
				};
			}, 0.75);

			chapter1.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetCameraViewFront));
			chapter1.AddStep(ch => ch.Tutorial.MoveCursorToProperty(PropertyProviders.TransformationOffsetProperty.InstanceX2_Z));
			// The selected item is lifted by 2.8 in Y, the first value given when the room was
			// added. A selection that is not an ISceneNode<Vector3> makes the cast null and the
			// step throws.
			chapter1.AddStep(ch => (ch.Tutorial.ProjectViewModel.SelectedItem as ISceneNode<Vector3>).Transform(MatrixD3.Translation(0, 2.8, 0)));
			// The lift happens before the conversion, so the room object is created at ceiling
			// level rather than on the floor.
			chapter1.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.ConvertToRoomObject));
			chapter1.AddEmptyStep();
		}

		private static void AppendCutoutStep(Tutorial tutorial)
		{
			var chapter4 = tutorial.AddChapter();
			chapter4.AddCommentCS("Nyní provedeme vyřezání objemu z větší místnosti.");
			chapter4.AddCommentCS("Nejprve ve stromku ověříme, že máme vybránu vnější místnost.");
			chapter4.AddCommentCS("Pak do ní nakreslíme kvádr, který reprezentuje vyřezanou část.");
			chapter4.AddCommentCS("Tento kvádr potom označíme jako geometrii vyjmutou z vnější místnosti.");
			chapter4.AddCommentSK("Teraz vykonáme vyrezanie objemu z väčšej miestnosti.");
			chapter4.AddCommentSK("Najprv v stromčeku overíme, že máme vybranú vonkajšiu miestnosť.");
			chapter4.AddCommentSK("Potom do nej nakreslíme kváder, ktorý reprezentuje vyrezanú časť.");
			chapter4.AddCommentSK("Tento kváder potom označíme ako geometriu vybratú z vonkajšej miestnosti.");
			chapter4.AddCommentEN("Now we will cut out volume from the larger room.");
			chapter4.AddCommentEN("First, we have to verify that we have selected the outside room.");
			chapter4.AddCommentEN("Then we draw cuboid that represents part which will be cutted out.");
			chapter4.AddCommentEN("Finally we mark this cuboid as geometry removed from the room.");

			// The search covers nodes matching "Room". Index 1 is meant to land on the outer room,
			// so the cuboid below is drawn in that room.
			Helper.AppendSelectNodeSteps(chapter4, "Room", 1);
			// Measured from the room's minimum corner, the cutout runs from X1 + 4.8 to X1 + 10.2,
			// which is 5.4 wide, and is inset 2.3 from each X3 side.
			Helper.AppendDrawCuboidSteps(chapter4, ch =>
			{
				var bb = ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox;
				return new Vector3[]
				{
					new Vector3(bb.MinCorner.X1 + 4.8, 0, bb.MinCorner.X3 + 2.3),
					new Vector3(bb.MinCorner.X1 + 10.2, 0, bb.MaxCorner.X3 - 2.3),
				};
			}, 3);

			chapter4.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.ConvertToRoomCutout));
			chapter4.AddEmptyStep();
		}

		private static void AddSmallRoom(Tutorial tutorial)
		{
			var chapter2 = tutorial.AddChapter();
			chapter2.AddCommentCS("Poté nakreslíme menší místnost.");
			chapter2.AddCommentCS("Tato místnost bude ležet uvnitř velké místnosti a bude mít i nižší výšku.");
			chapter2.AddCommentSK("Potom nakreslíme menšiu miestnosť.");
			chapter2.AddCommentSK("Táto miestnosť bude ležať vo vnútri veľkej miestnosti a bude mať aj nižšiu výšku.");
			chapter2.AddCommentEN("Then we draw a smaller room.");
			chapter2.AddCommentEN("This room will be located inside a larger room and will have a lower height.");
			chapter2.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetOrthoCamera));
			Helper.AppendAddRoomSteps(chapter2, ch =>
			{
				// The box is built from fixed numbers instead of being read from the scene. With
				// the offsets below, the inner room starts at X1 = 25 plus the wall thickness and
				// at X3 = -2.5.
				var bb = new BoundingBox(new Vector3(20 + BuildingDesign.Helper.InitialWallThickness, 0, -5), new Vector3(10, 2.5, 5));
				return new Vector3[]
				{
					new Vector3(bb.MinCorner.X1 + 5, 0, bb.MinCorner.X3 + 2.5),
					new Vector3(bb.MinCorner.X1 + 10, 0, bb.MaxCorner.X3 - 2.5),
				};
			}, 2.8);
		}

		private static void AppendRoomCutoutChapter(Tutorial tutorial)
		{
			var chapter3 = tutorial.AddChapter();
			chapter3.AddCommentCS("Podobně budeme postupovat při odebírání části místnosti.");
			chapter3.AddCommentCS("Nakreslíme kvádr, který poté odebereme z geometrie místnosti.");
			chapter3.AddCommentSK("Podobne budeme postupovať pri odoberaní časti miestnosti.");
			chapter3.AddCommentSK("Nakreslíme kváder, ktorý potom odoberieme z geometrie miestnosti.");
			chapter3.AddCommentEN("Removing of room part is very similar.");
			chapter3.AddCommentEN("We draw the cuboid, which we then remove from the room geometry.");
			chapter3.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetCameraViewTop));
			Helper.AppendDrawCuboidSteps(chapter3, ch =>
			{
				// This mirrors the room-object strip on the opposite side: it is 1 unit wide along
				// the maximum X1 edge and spans the full X3 depth.
				var roomBB = ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox;
				return new[]
				{
					new Vector3(roomBB.MaxCorner.X1, 0, roomBB.MaxCorner.X3),
					new Vector3(roomBB.MaxCorner.X1 - 1, 0, roomBB.MinCorner.X3),
				};
			}, 2);

			chapter3.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetCameraViewFront));
			// The front view is set before the conversion and the top view is restored after it,
			// so the result is shown from the side first.
			chapter3.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.ConvertToRoomCutout));
			chapter3.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetCameraViewTop));
			chapter3.AddEmptyStep();
		}

		private static void AddOpeningToInnerRoom(this Tutorial tutorial)
		{
			var chapter5 = tutorial.AddChapter();
			chapter5.AddCommentCS("Nakonec přidáme okno do stěny vnitřní místnosti.");
			chapter5.AddCommentSK("Nakoniec pridáme okno do steny vnútornej miestnosti.");
			chapter5.AddCommentEN("Finally, we add a window to the wall of inner room.");
			chapter5.AddEmptyStep();
			chapter5.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRectangleOpeningToWall));
			chapter5.AddStep(ch =>
			{
				// The third "Room" match is taken. Add creates three rooms, and the inner room is
				// created last. The cursor then stops 0.5 before that room's maximum corner along
				// X1.
				var room = Project.Helper.FindSemanticPath(ch.Tutorial.ProjectViewModel.CurrentBuilding, "Room", false)[2];
				ch.Tutorial.MoveCursorToPoint(room.GlobalBoundingBox.MaxCorner - new Vector3(0.5, 0, 0));
			});
			chapter5.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
			chapter5.AddStep(ch =>
			{
				var room = Project.Helper.FindSemanticPath(ch.Tutorial.ProjectViewModel.CurrentBuilding, "Room", false)[2];
				// The second click point is 3.5 back from the same corner, which puts the two
				// clicks 3 apart along X1.
				tutorial.MoveCursorToPoint(room.GlobalBoundingBox.MaxCorner - new Vector3(3.5, 0, 0));
			});
			chapter5.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
			chapter5.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetPerspectiveCamera));
			chapter5.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetCameraViewFront));
		}
	}
}
