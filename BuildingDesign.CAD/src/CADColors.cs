namespace BuildingDesign.CAD
{
	/// <summary>
	/// Colours of CAD entities, by their CAD colour index.
	/// </summary>
	public enum CADColors
	{
		Red = 1,
		Green = 3,
	}
}
