/*
 * Adds a CAD command to a 3D vector editor. It attaches to the CAD application, has the user
 * confirm one point, rotates that point with the CAD rotation and writes its three components into
 * the vector.
 */
using System;
using System.Runtime.CompilerServices;
using LorsaRa.Common.Events;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using BuildingDesign.Project;
using BuildingDesign.CAD;

namespace BuildingDesign
{
	public class Vector3ViewModel : LorsaRa.Math.MVVM.Vector3ViewModel
	{
		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(GetPositionFromCad, null, "GetPositionFromCad", "CAD", Properties.Resources.CADFactories);
		}

		protected void GetPositionFromCad()
		{
			if (!CADProvider.Instance.TryAttach(out var state))
			{
				return;
			}
			var value = Vector3.Zero;
			using (state)
			{
				using (CADProvider.Instance.ActiveInterop.FocusCad())
				{
					var p = CADProvider.Instance.ActiveInterop.GetOnePoint(LorsaRa.Modelling.Properties.Resources.SceneNodeFactory_ConfirmPoint);
					// A NaN point means nothing was picked; returning here leaves X1 to X3
					// unchanged and still disposes the focus and attach scopes.
					if (p.IsNaN())
					{
						return;
					}
					value = p;
				}
			}
			// The rotation is applied after both CAD scopes are closed and before any component is
			// written.
			BuildingDesignInitialization.FromCadRotation.TransformPoint(ref value);
			X1 = value.X1;
			X2 = value.X2;
			X3 = value.X3;
		}
	}
}
