namespace BuildingDesign.Velnora.UsedLuminairesWizard
{
	/// <summary>
	/// The order of the used luminaires in their list and in the report.
	/// </summary>
	public enum SortBy
	{
		Default,
		Position,
		Name,
		Type,
		Producer,
		Quantity,
		InputPower,
		RelativeInputPower
	}
}
