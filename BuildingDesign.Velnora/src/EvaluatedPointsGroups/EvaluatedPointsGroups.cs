using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;

namespace BuildingDesign.Velnora.EvaluatedPointsGroups
{
	/// <summary>
	/// The points of an escape route: those on the route axis are marked, the others lie in the
	/// band along it.
	/// </summary>
	public class EscapeRouteEvaluationPointsGroup : CustomEvaluatedPointsGroup
	{
		public static readonly DynamicProperty IsEscapeRouteAxisPointProperty = DynamicProperty.Register<bool>("IsEscapeRouteAxisPoint", typeof(EvaluatedPoint), false);

		public EscapeRouteEvaluationPointsGroup(IEvaluatedPointValue observedValue, ISceneNodeLayer sceneNodeLayer)
			: base(observedValue, sceneNodeLayer)
		{
		}

		public new class Activator : CustomEvaluatedPointsGroup.Activator
		{
			public override object CreateObject(IDeserializationData data) => new EscapeRouteEvaluationPointsGroup(EscapeRouteIllumination.CreateInitialized(), null);
		}
	}

	/// <summary>
	/// Points placed around a position, for the values that look at the light coming from all
	/// directions (spheric, cylindric).
	/// </summary>
	public class SphereEvaluationPointsGroup : CustomEvaluatedPointsGroup
	{
		public SphereEvaluationPointsGroup(IEvaluatedPointValue observedValue, ISceneNodeLayer sceneNodeLayer)
			: base(observedValue, sceneNodeLayer)
		{
		}

		public new class Activator : CustomEvaluatedPointsGroup.Activator
		{
			public override object CreateObject(IDeserializationData data) => new SphereEvaluationPointsGroup(IlluminationSpheric.CreateInitialized(), null);
		}
	}
}
