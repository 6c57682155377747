namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Gives the heights and turns of the luminaires of a group, from which its UGR table is
	/// made.
	/// </summary>
	public interface IUGRTableValueDataProvider
	{
		double[] GetLuminairesHeights();

		(double x, double y, double z)[] GetLuminairesRotations();
	}
}
