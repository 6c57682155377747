using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.Roads.IlluminationClasses;

namespace BuildingDesign.Velnora;

/// <summary>
/// The desired values of the evaluated points groups follow what the room type of a group and the
/// lighting classes of a road way ask for.
/// </summary>
public static partial class Helper
{
	/// <summary>
	/// A group given a room type gets its illuminance, or for glare its UGR or GR limit, as the
	/// desired value.
	/// </summary>
	private static void OnEvaluatedPointsGroupRoomTypeChanged(object sender, PropertyChangedEventArgs e)
	{
		if (sender is not IEvaluatedPointsGroup group || group.Value(EvaluatedPointsGroupRoomTypeProperty) is not Room.RoomType roomType)
		{
			return;
		}
		switch (group.ObservedValue)
		{
			case UGR_NV361:
				group.DP.SetValue(UGR_NV361.UgrFactorDesiredValueProperty, roomType.GlareRatio);
				break;
			case UGR:
				group.DP.SetValue(UGR.UgrFactorDesiredValueProperty, roomType.GlareRatio);
				break;
			case GR:
				group.DP.SetValue(GR.GrFactorDesiredValueProperty, roomType.GlareRatio);
				break;
			case IIlluminationPointValue illumination:
				illumination.SetDesiredValue(group, roomType.Illuminance);
				break;
		}
	}

	/// <summary>
	/// A road way given a lighting class passes it to its evaluated points groups.
	/// </summary>
	private static void OnIlluminationClassChanged(object sender, PropertyChangedEventArgs e)
	{
		if (sender is ISceneNode<Vector3> roadWay && roadWay.Value(IlluminationClassProperty) is IlluminationClassBase illuminationClass)
		{
			foreach (var group in RoadWayGroups(roadWay))
			{
				illuminationClass.ApplyTo(group);
			}
		}
	}

	/// <summary>
	/// The additional classes of a P-class road way go to its groups of vertical and of
	/// semicylindrical illuminance.
	/// </summary>
	private static void ComputePClassVerticalIlluminationChanged(object sender, PropertyChangedEventArgs e)
	{
		if (sender is not ISceneNode<Vector3> roadWay)
		{
			return;
		}
		var vertical = roadWay.Value(ComputePClassVerticalIlluminationProperty);
		var semicylinder = roadWay.Value(ComputePClassSemicylinderIlluminationProperty);
		foreach (var group in RoadWayGroups(roadWay))
		{
			if (group.ObservedValue is IlluminationSemicylindric)
			{
				semicylinder?.ApplyTo(group);
			}
			else if (group.ObservedValue is IlluminationVertical)
			{
				vertical?.ApplyTo(group);
			}
		}
	}

	/// <summary>
	/// The evaluated points groups of the road of <paramref name="roadWay"/> that belong to it.
	/// </summary>
	private static IEnumerable<IEvaluatedPointsGroup> RoadWayGroups(ISceneNode<Vector3> roadWay)
	{
		var road = roadWay.Parent as ISceneNode<Vector3> ?? roadWay;
		return road.ThisAndAllChildren().OfType<IEvaluatedPointsGroup>()
			.Where(g => (((ISceneNode<Vector3>)g).Value(EvaluatedPointsGroupRoadOwnerProperty) ?? g.FindSemanticParent(RoadWaySemantic)) == roadWay)
			.ToList();
	}
}
