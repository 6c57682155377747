/*
 * Extension methods on Tutorial that each append one chapter to the tutorial passed in, fill it
 * with the same narration in Czech, Slovak and English, and add its steps. The project-properties
 * chapter moves the cursor over the address country code, the GPS coordinates and the
 * angle-to-north properties. The apartment chapter adds a single command step. The second room
 * chapter reuses a shared room chapter and only supplies its narration. Chapters appear in the
 * order these methods are called, so the caller decides their sequence.
 */
namespace BuildingDesign.EN17037.Tutorials;

using System;
using LorsaRa.Common.PropertyDefinitions;
using BuildingDesign.Project;
using BuildingDesign.Tutorials;
using InsolationHelper = BuildingDesign.Insolation.Helper;
using TutorialsHelper = BuildingDesign.Tutorials.Helper;

public static class Helper
{
	public static void AppendShowProjectPropertiesChapter(this Tutorial tutorial)
	{
		Chapter chapter = tutorial.AddChapter();
		chapter.AddCommentCS(
			"Před výpočtem proslunění musíme zkontrolovat nastavení adresy posuzovaného prostoru a GPS souřadnic.",
			"Země nastavená v adrese má vliv na limitní hodnoty použité ve výpočtu.",
			"Pokud je to potřeba, můžeme otočit výkres proti severu.",
			"Ve výchozím stavu je sever nahoře a jih dole.",
			"Obě hodnoty jsou uloženy jako vlastnosti projektu.");
		chapter.AddCommentSK(
			"Pred výpočtom preslnenia musíme skontrolovať nastavenie adresy posudzovaného priestoru a GPS súradníc.",
			"Krajina nastavená v adrese má vplyv na limitné hodnoty použitej vo výpočte.",
			"Ak je to potrebné, môžeme otočiť výkres proti severu.",
			"V predvolenom stave je sever hore a juh dole.",
			"Obe hodnoty sú uložené ako vlastnosti projektu.");
		chapter.AddCommentEN(
			"Before sunlight computation we have to check the adress of calculated area and GPS coordinates.",
			"The country set in the address affects the limit values used during the calculation.",
			"If necessary, we change the drawing orientation to the north.",
			"By default, the north is at the top and south is at the bottom.",
			"Both values are stored as project properties.");
		// The country code is reached through a property chain: first the project's address
		// property, then the country code inside that address, in that order.
		chapter.AddStep(new Action<Chapter>(ch =>
			ch.Tutorial.MoveCursorToPropertyChain(new IProperty[] { BuildingDesign.Project.Project.AddressProperty, AddressWithCountry.CountryCodeProperty })));
		chapter.AddEmptyStep();
		chapter.AddStep(new Action<Chapter>(ch =>
			ch.Tutorial.MoveCursorToProperty(InsolationHelper.GPSCoordinatesProperty.Property)));
		chapter.AddEmptyStep();
		chapter.AddStep(new Action<Chapter>(ch =>
			ch.Tutorial.MoveCursorToProperty(InsolationHelper.AngleToNorthProperty.Property)));
		chapter.AddEmptyStep();
		chapter.AddEmptyStep();
	}

	/// <summary>
	/// Belongs before the room chapters in a tutorial, because new rooms are inserted into the most
	/// recently created apartment, as the narration here states.
	/// </summary>
	public static void AppendAddAppartmentChapter(this Tutorial tutorial)
	{
		Chapter chapter = tutorial.AddChapter();
		chapter.AddCommentCS(
			"Při výpočtu proslunění se hodnotí počet prosluněných místností v bytu.",
			"Proto začneme přidáním bytu.",
			"Nové místnosti se potom automaticky vloží do naposledy vytvořeného bytu.");
		chapter.AddCommentSK(
			"Pri výpočte preslnenia sa hodnotí preslnená plocha bytu.",
			"Preto začneme pridaním bytu.",
			"Nové miestnosti sa potom automaticky vložia do naposledy vytvoreného bytu.");
		chapter.AddCommentEN(
			"When computing sunlight, we have to evaluate number of rooms in apartment with enough sunlight.",
			"Therefore, we will start by adding apartment.",
			"New rooms will then be automatically inserted into the latest apartment.");
		// Adds a step tied to the ProjectViewModel command named AddApartment, passing null as its
		// second argument.
		chapter.AddCommandStepWithMove<ProjectViewModel>("AddApartment", null);
	}

	public static void AppendAddRoomChapter2(this Tutorial tutorial)
	{
		// The chapter comes from the shared helper that builds a room chapter without narration,
		// so the three comment blocks below are added to that returned chapter afterwards.
		Chapter chapter = TutorialsHelper.AppendAddRoomChapterWithoutComments(tutorial, 0, 0, 0);
		chapter.AddCommentCS(
			"Druhou místnost přidáme hned vedle první.",
			"Pro jednoduchost nebudeme řešit tvar ani pozici.");
		chapter.AddCommentSK(
			"Druhú miestnosť pridáme hneď vedľa prvej.",
			"Pre jednoduchosť nebudeme riešiť tvar ani pozíciu.");
		chapter.AddCommentEN(
			"We add second room next to the first.",
			"For simplicity, we will not change the size or position.");
	}
}
