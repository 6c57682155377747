using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Velnora;

/// <summary>
/// The maintenance of the luminaires of a room: how often the lamps are changed and how, how often
/// the luminaires are cleaned, and how reliably the lamps work.
/// </summary>
public static partial class Helper
{
	public static void SetLampsChangingInterval(this ISceneNode<Vector3> room, double hours) => room.SetValue((DynamicProperty)LampsChangingIntervalProperty, hours);

	public static void SetLuminairesCleaningInterval(this ISceneNode<Vector3> room, double years) => room.SetValue((DynamicProperty)CleaningIntervalProperty, years);

	public static void SetFunctionalReliability(this ISceneNode<Vector3> room, double percent) => room.SetValue((DynamicProperty)FunctionalReliabilityProperty, percent);

	public static void SetLampsChangingType(this ISceneNode<Vector3> room, LampsChanging lampsChanging) => room.SetValue((DynamicProperty)LampsChangingTypeProperty, lampsChanging);

	public static void SetRoomMaintenanceFactor(this ISceneNode<Vector3> room, double maintenanceFactor) => room.SetValue((DynamicProperty)MaintenanceFactorProperty, maintenanceFactor);
}
