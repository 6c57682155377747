using BuildingDesign.Computations;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// The computation modes of all luminaire groups of the project as the report shows them: the
	/// values are read only.
	/// </summary>
	public class ReportModesViewModel : ModesViewModel
	{
		protected override ModeStateProperty CreateModeStateProperty(Mode mode)
		{
			return new ModeStateProperty(mode, true);
		}
	}
}
