namespace BuildingDesign.Velnora
{
	/// <summary>
	/// How the lamps of a room are changed: one by one when they fail, or all at once.
	/// </summary>
	public enum LampsChanging
	{
		Individual,
		Group
	}

	/// <summary>
	/// The maintenance category of a luminaire (CIE 97): how much dirt its construction collects.
	/// </summary>
	public enum LuminaireMaintenanceType
	{
		A_WithouthCover,
		B_WithouthTopCover,
		C_TopCover,
		D_Closed,
		E_DustProtected,
		F_Uplight,
		G_AirConditioned,
		LongLifeNoIMLocation
	}
}
