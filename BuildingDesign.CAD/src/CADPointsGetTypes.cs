namespace BuildingDesign.CAD
{
	/// <summary>
	/// How points are picked in CAD.
	/// </summary>
	public enum CADPointsGetTypes
	{
		OnePoint,
		ConfirmPoint,
		TwoPoints,
		TwoCorners,
		TwoPointsLine,
		TwoPointsRectangle,
		Points,
		Polyline,
		Polygon,
	}
}
