namespace BuildingDesign.CAD
{
	/// <summary>
	/// Selection modes of a CAD program's selection set (values of its COM type library).
	/// </summary>
	public enum AcSelect
	{
		acSelectionSetCrossing = 1,
	}
}
