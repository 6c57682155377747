using System;
using System.Windows;
using LorsaRa.Common.Collections;
using LorsaRa.Data;

namespace BuildingDesign.Velnora.DatabaseEditor;

/// <summary>
/// The properties and template keys of the items edited in the database editors.
/// </summary>
public static class Helper
{
	/// <summary>
	/// The editing state of an item since the database was read.
	/// </summary>
	public static readonly DynamicProperty<State> ItemStateProperty = DynamicProperty.Register<State>("ItemState", typeof(Helper), State.NoChanges, serializeValue: false);

	/// <summary>
	/// The validation messages of an item; empty or null when the item is valid.
	/// </summary>
	public static readonly DynamicProperty<string> ValidationStateProperty = DynamicProperty.Register<string>("ValidationState", typeof(Helper), null, serializeValue: false);

	/// <summary>
	/// The group an edited lamp or luminaire belongs to.
	/// </summary>
	public static readonly DynamicProperty<Group> GroupProperty = DynamicProperty.Register<Group>("Group", typeof(Helper), null);

	/// <summary>
	/// The producer's own identification of an imported product (its catalogue number).
	/// </summary>
	public static readonly DynamicProperty<string> InternalIdProperty = DynamicProperty.Register<string>("InternalId", typeof(Helper), null);

	/// <summary>
	/// Where the luminaires of a producer are published.
	/// </summary>
	public static readonly DynamicProperty<LuminairesDatabasePublicationType> LuminairesDatabasePublicationTypeProperty
		= DynamicProperty.Register<LuminairesDatabasePublicationType>("LuminairesDatabasePublicationType", typeof(Helper), LuminairesDatabasePublicationType.None);

	/// <summary>
	/// The address of the image of an edited luminaire.
	/// </summary>
	public static readonly DynamicProperty<Uri> ImageUriProperty = DynamicProperty.Register<Uri>("ImageUri", typeof(Helper), null);

	public static readonly ComponentResourceKey ItemStateTemplateKey = new ComponentResourceKey(typeof(Helper), "ItemStateTemplate");

	public static readonly ComponentResourceKey LuminousCharacteristicTemplateKey = new ComponentResourceKey(typeof(Helper), "LuminousCharacteristicTemplate");
}
