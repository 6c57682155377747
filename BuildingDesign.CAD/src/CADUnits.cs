namespace BuildingDesign.CAD
{
	/// <summary>
	/// The drawing units, by the values of the CAD variable INSUNITS.
	/// </summary>
	public enum CADUnits
	{
		NotDefined = 0,
		Inches = 1,
		Feet = 2,
		Miles = 3,
		Milimeters = 4,
		Centimeters = 5,
		Meters = 6,
		Kilometers = 7,
		MicroInches = 8,
		Mils = 9,
		Yards = 10,
		Angstroms = 11,
		Nanometers = 12,
		Microns = 13,
		Decimeters = 14,
		Decameters = 15,
		Hectometers = 16,
		Gigameters = 17,
		AstronomicalUnits = 18,
		LightYears = 19,
		Parsecs = 20,
	}
}
