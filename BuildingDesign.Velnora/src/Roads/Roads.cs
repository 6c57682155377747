using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.MVVM;

namespace BuildingDesign.Velnora.Roads
{
	/// <summary>
	/// The way the traffic goes on a lane, seen along the road.
	/// </summary>
	public enum TraficDirection
	{
		Leftward,
		Rightward
	}

	/// <summary>
	/// The vertical illuminance, in lx, asked on the main area and on the additional area of a
	/// crosswalk.
	/// </summary>
	public class CrosswalkRequirement
	{
		public static readonly CrosswalkRequirement[] Options =
		{
			new CrosswalkRequirement(30, 10),
			new CrosswalkRequirement(40, 15),
			new CrosswalkRequirement(50, 20)
		};

		public CrosswalkRequirement(double mainAreaIllumination, double additionalAreaIllumination)
		{
			MainAreaIllumination = mainAreaIllumination;
			AdditionalAreaIllumination = additionalAreaIllumination;
		}

		public double MainAreaIllumination { get; }

		public double AdditionalAreaIllumination { get; }

		public override bool Equals(object obj) => obj is CrosswalkRequirement other && other.MainAreaIllumination == MainAreaIllumination && other.AdditionalAreaIllumination == AdditionalAreaIllumination;

		public override int GetHashCode() => MainAreaIllumination.GetHashCode() ^ AdditionalAreaIllumination.GetHashCode();
	}

	/// <summary>
	/// Edits the traffic direction of each lane of a road way.
	/// </summary>
	public class TraficDirectionsEditorViewModel : SimpleViewModelBase<TraficDirection[]>
	{
		public TraficDirection[] AvailableDirections { get; } = { TraficDirection.Leftward, TraficDirection.Rightward };

		/// <summary>
		/// Turns the direction of the lane <paramref name="index"/>.
		/// </summary>
		public void Toggle(int index)
		{
			var directions = Model.ToArray();
			directions[index] = directions[index] == TraficDirection.Leftward ? TraficDirection.Rightward : TraficDirection.Leftward;
			Model = directions;
		}
	}
}
