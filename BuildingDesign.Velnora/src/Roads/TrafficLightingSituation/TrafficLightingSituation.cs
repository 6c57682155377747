using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.Roads.TrafficLightingSituation
{
	// The parameters of EN 13201-1 from which the lighting class of a road is chosen; the texts are
	// the resources named after the type and the value.

	public enum TrafficLightingSituationType { Motorised, Conflict, Pedestrian }

	public enum DesignOrLimitSpeed { VeryHigh, High, Moderate, Low }

	public enum TrafficVolume { High, Moderate, Low }

	public enum TrafficVolumeTwoLines { High, Moderate, Low }

	public enum TrafficVolumeMultiline { High, Moderate, Low }

	public enum RoadType { TwoLane, Multilane }

	public enum MC_TrafficComposition { Mixed, MixedHighNonMotorised, MotorisedOnly }

	public enum JunctionType { Intersection, Interchanges }

	public enum JunctionDensityIntersections { High, Moderate }

	public enum JunctionDensityInterchanges { High, Moderate }

	public enum ParkedVehicles { Present, NotPresent }

	public enum AmbientLuminosity { High, Moderate, Low }

	public enum NavigationalTask { VeryDifficult, Difficult, Easy }

	public enum TravelSpeed { Low, VeryLow }

	public enum UseIntensity { Busy, Normal, Quiet }

	public enum P_TrafficComposition { PedestriansCyclistsMotorised, PedestriansMotorised, PedestriansCyclists, Pedestrians, Cyclists }

	public enum FacialRecognition { Necessary, NotNecessary }

	/// <summary>
	/// The lighting situation of a road: motorised traffic, a conflict area or a pedestrian area;
	/// the parameters of the situation are held by the road as properties.
	/// </summary>
	public class TrafficLightingSituation : NotifyPropertyChange, ISerializable
	{
		public static readonly IProperty TrafficLightingSituationTypeProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<TrafficLightingSituation>(nameof(TrafficLightingSituationType), true, false, new ResourceValue<string>("TrafficLightingSituationType"));

		private TrafficLightingSituationType _trafficLightingSituationType;

		public TrafficLightingSituationType TrafficLightingSituationType
		{
			get => _trafficLightingSituationType;
			set => SetValue(nameof(TrafficLightingSituationType), _trafficLightingSituationType != value, value, ref _trafficLightingSituationType);
		}

		public void Serialize(ISerializationData data) => data.AddValueType(_trafficLightingSituationType, nameof(TrafficLightingSituationType));

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => true;

			public object CreateObject(IDeserializationData data) => new TrafficLightingSituation();

			public void FillProperties(IDeserializationData data, object item)
				=> ((TrafficLightingSituation)item)._trafficLightingSituationType = data.GetPropertyValue(nameof(TrafficLightingSituationType), TrafficLightingSituationType.Motorised);
		}
	}

	/// <summary>
	/// Picks the kind of lighting situation.
	/// </summary>
	public class TrafficLightingSituationEditorViewModel : SimpleViewModelBase<TrafficLightingSituation>
	{
		public TrafficLightingSituationType[] AvailableTypes { get; } = (TrafficLightingSituationType[])System.Enum.GetValues(typeof(TrafficLightingSituationType));
	}
}
