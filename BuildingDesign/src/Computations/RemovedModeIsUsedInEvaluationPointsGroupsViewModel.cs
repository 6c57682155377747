/*
 * Backs a prompt window whose model and title are the same resource message. Its two commands
 * close the window through NavigateBack, passing false on cancel and true when removal together
 * with the evaluation points groups is chosen.
 */
using System.Runtime.Versioning;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Computations;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Computations
{
	public class RemovedModeIsUsedInEvaluationPointsGroupsViewModel:WindowViewModelBase<string>
	{
		public RemovedModeIsUsedInEvaluationPointsGroupsViewModel()
		{
			WindowTitle = Model = Properties.Resources.RemovedModeIsUsedInEvaluationPointsGroups;
			WindowIcon = "ComputationMode";
		}

		protected override void InitCommands()
		{
			Commands.AddCancelCommand(OnCancel);
			// The null argument is passed alongside the command's key and its localized caption.
			Commands.Add(OnRemoveWithEvaluationPointGroups, null, "RemoveWithEvaluationPointsGroups", Properties.Resources.RemoveWithEvaluationPointsGroups);
		}

		private void OnCancel()
		{
			NavigateBack(false);
		}

		private void OnRemoveWithEvaluationPointGroups()
		{
			NavigateBack(true);
		}
	}
}
