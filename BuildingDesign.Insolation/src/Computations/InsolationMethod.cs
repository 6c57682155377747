using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;

namespace BuildingDesign.Insolation.Computations
{
	/// <summary>
	/// A method for computation of insolation from sunray calculation.
	/// </summary>
	public abstract class InsolationMethod : IComputationMethod
	{
		#region Fields

		private string[] _computedObservedValues;

		#endregion

		#region Helpers

		protected abstract string[] CreateComputedObservedValues();

		#endregion

		#region IComputationMethod

		/// <summary>
		/// Gets the ID of the method.
		/// </summary>
		public abstract string Id { get; }

		/// <summary>
		/// Gets the localized name of the method.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// Gets the computation type of the method.
		/// </summary>
		public ComputationType ComputationType
		{
			get { return ComputationType.Insolation; }
		}

		/// <summary>
		/// Gets the steps of the method for performing computation.
		/// </summary>
		public ComputationStep[] PrepareSteps
		{
			get { return _steps; }
		}

		/// <summary>
		/// Gets the steps of the method for performing computation.
		/// </summary>
		public ComputationStep[] ProcessSteps
		{
			get { return _steps; }
		}

		/// <summary>
		/// PrepareSteps and ProcessSteps share this empty array, so no extra steps run.
		/// </summary>
		private ComputationStep[] _steps = new ComputationStep[ 0 ];

		/// <summary>
		/// Gets the list of observed values that will be computed.
		/// </summary>
		public string[] ComputedObservedValues
		{
			get
			{
				// Created lazily on first access and cached afterwards.
				if( _computedObservedValues == null )
					_computedObservedValues = CreateComputedObservedValues();

				return _computedObservedValues;
			}
		}

		/// <summary>
		/// Checks if the computation can performed over the given root node.
		/// </summary>
		public bool CanCompute( ISceneNode<Vector3> root )
		{
			return true;
		}

		/// <summary>
		/// Checks whether the given node should be registered for changes.
		/// </summary>
		public bool ShouldRegisterNodeChanges( ISceneNode<Vector3> node )
		{
			return true;
		}

		/// <summary>
		/// Cleares all values regarding daylight simulation from the given node.
		/// </summary>
		public void ClearComputedValues( ProjectViewModel projectViewModel, ISceneNode<Vector3> node, ISceneNode<Vector3> oldParent )
		{
			// Stops change tracking for the node and its rooms, so clearing the values below does
			// not trigger further recomputation. OnComputationCompleted registers the scene again.
			projectViewModel.LightSceneListener.RegisterNodeChanges( node, false );

			foreach( var room in BuildingDesign.Project.Helper.FindSemanticPath( node, "Room", false ) )
				projectViewModel.LightSceneListener.RegisterNodeChanges( room, false );

			// Clear evaluated points groups of the object
			foreach( var groupNode in BuildingDesign.Project.Helper.FindSemanticPath( node, "EvaluatedPointsGroup", false ) )
			{
				var group = groupNode as IEvaluatedPointsGroup;
				// This cast assumes every node found under "EvaluatedPointsGroup" implements
				// IEvaluatedPointsGroup.
				group.ObservedValue.Clear( group, false );
			}

			// And all domain groups
			ISceneNode<Vector3> domain = BuildingDesign.Project.Helper.FindSemanticParent( node, "Apartment" );
			if( domain != null )
			{
				foreach( var groupNode in BuildingDesign.Project.Helper.FindDirectSemanticChildren( domain, "EvaluatedPointsGroup" ) )
				{
					var group = groupNode as IEvaluatedPointsGroup;
					group.ObservedValue.Clear( group, false );
				}
			}
		}

		/// <summary>
		/// Is called when computation is finished.
		/// </summary>
		public void OnComputationCompleted( ProjectViewModel projectViewModel )
		{
			projectViewModel.LightSceneListener.RegisterProjectSceneChanges( BuildingDesign.Project.Helper.Scene( projectViewModel.Model ), projectViewModel.LightCalculator.ComputationMethods );
		}

		/// <summary>
		/// Checks whether given radiosity can be used by the method.
		/// </summary>
		public bool IsRadiosityUsable( LorsaRa.Lighting.Radiosity.Radiosity radiosity )
		{
			return true;
		}

		#endregion
	}
}
