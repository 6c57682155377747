/*
 * Computes reduction factors for ceiling, wall and floor surfaces from a cleanness level and a
 * period, each as limit + (1 − limit)·exp(−period/tau). The result is 1 at period 0 and falls
 * toward the limit. The node overloads read both inputs from a room or area node and return 1 when
 * maintenance is not calculated.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign
{
	public class InteriorSurfacesPollution
	{
		/// <summary>
		/// Each table has one entry per cleanness value and is indexed by the enum cast to int, so
		/// cleanness must map to 0–3. The tau table is shared by all three surfaces.
		/// </summary>
		private static double[] _ceilingData = new double[4] { 0.96, 0.92, 0.83, 0.7 };

		private static double[] _wallData = new double[4] { 0.85, 0.84, 0.7, 0.45 };

		private static double[] _floorData = new double[4] { 0.85, 0.7, 0.5, 0.3 };

		private static double[] _tauData = new double[4] { 6.0, 5.0, 4.0, 3.0 };

		public static double GetCeilignFactor(Room.Cleanness cleanness, double period)
		{
			int index = (int)cleanness;
			double limitFactor = _ceilingData[index];
			// For cleanness 0 and period 6: 0.96 + 0.04·exp(−1) ≈ 0.9747.
			return limitFactor + (1.0 - limitFactor) * Math.Exp(-period / _tauData[index]);
		}

		public static double GetCeilingFactor(SceneNode<Vector3> areaNode)
		{
			// A node that is not a room or area throws here, while GetReductionFactor on a node
			// returns 1 for it instead.
			if (!Project.Helper.IsRoomOrArea(areaNode))
			{
				throw new ArgumentException("CeilingFactor can not be get", "Room or Aera");
			}
			if (Room.Helper.IsMaintenanceCalculated(areaNode))
			{
				return GetCeilignFactor(Room.Helper.Cleanness(areaNode), Room.Helper.MaintenanceInterval(areaNode));
			}
			// When maintenance is not calculated, no reduction applies.
			return 1.0;
		}

		public static double GetWallFactor(Room.Cleanness cleanness, double period)
		{
			int index = (int)cleanness;
			double limitFactor = _wallData[index];
			return limitFactor + (1.0 - limitFactor) * Math.Exp(-period / _tauData[index]);
		}

		public static double GetWallFactor(SceneNode<Vector3> areaNode)
		{
			if (!Project.Helper.IsRoomOrArea(areaNode))
			{
				throw new ArgumentException("WallFactor can not be get", "Room or Aera");
			}
			if (Room.Helper.IsMaintenanceCalculated(areaNode))
			{
				return GetWallFactor(Room.Helper.Cleanness(areaNode), Room.Helper.MaintenanceInterval(areaNode));
			}
			return 1.0;
		}

		public static double GetFloorFactor(Room.Cleanness cleanness, double period)
		{
			int index = (int)cleanness;
			double limitFactor = _floorData[index];
			return limitFactor + (1.0 - limitFactor) * Math.Exp(-period / _tauData[index]);
		}

		public static double GetFloorFactor(SceneNode<Vector3> areaNode)
		{
			if (!Project.Helper.IsRoomOrArea(areaNode))
			{
				throw new ArgumentException("FloorFactor can not be get", "Room or Aera");
			}
			if (Room.Helper.IsMaintenanceCalculated(areaNode))
			{
				return GetFloorFactor(Room.Helper.Cleanness(areaNode), Room.Helper.MaintenanceInterval(areaNode));
			}
			return 1.0;
		}

		/// <summary>
		/// Any semantic other than Floor or Ceiling, including null, uses the wall table.
		/// </summary>
		public static double GetReductionFactor(string semantic, Room.Cleanness cleanness, double period)
		{
			if (semantic == "Floor")
			{
				return GetFloorFactor(cleanness, period);
			}
			if (semantic == "Ceiling")
			{
				return GetCeilignFactor(cleanness, period);
			}
			return GetWallFactor(cleanness, period);
		}

		public static double GetReductionFactor(string semantic, ISceneNode<Vector3> areaNode)
		{
			if (!Project.Helper.IsRoomOrArea(areaNode))
			{
				return 1.0;
			}
			if (Room.Helper.IsMaintenanceCalculated(areaNode))
			{
				return GetReductionFactor(semantic, Room.Helper.Cleanness(areaNode), Room.Helper.MaintenanceInterval(areaNode));
			}
			return 1.0;
		}
	}
}
