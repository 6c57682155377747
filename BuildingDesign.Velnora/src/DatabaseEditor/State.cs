namespace BuildingDesign.Velnora.DatabaseEditor;

/// <summary>
/// The editing state of an item of a database editor since the database was read.
/// </summary>
public enum State
{
	NoChanges,
	Default = NoChanges,
	New,
	Changed,
	Removed,
	Replaced
}

/// <summary>
/// The states by which the items of a database editor are filtered (StateCondition).
/// </summary>
public enum StateOptions
{
	All,
	New,
	Removed,
	Replaced,
	Changed,
	Invalid,
	Valid
}

/// <summary>
/// How an imported luminaire is matched with one already in the database.
/// </summary>
public enum LuminaireEqualityOptions
{
	ByNameAndType,
	ByName,
	ByType,
	ByNameOrType,
	ByFileName
}

/// <summary>
/// Where the luminaires of a producer are published.
/// </summary>
public enum LuminairesDatabasePublicationType
{
	None,
	Velnora,
	VelnoraDB
}
