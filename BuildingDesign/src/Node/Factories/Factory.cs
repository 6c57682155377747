/*
 * Abstract base for factories that build scene nodes for the building project and add them to the
 * scene. CreateObject asks the subclass for a node through CreateNode and tags any non-null result
 * with the semantic string given at construction. Activate has to run with a project view model
 * before AddNodeToProject: it caches the parent's global transformation, or identity when there is
 * no parent, and then calls the DoActivate hook. AddNodeToProject wraps the node in a new
 * container that carries this factory and places it from that cached transformation. The virtual
 * settings, copy and default-value members do nothing here.
 */
using LorsaRa.Common;
using LorsaRa.Common.Factories;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace BuildingDesign.Node.Factories
{
	public abstract class Factory : Factory<ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>, IHaveUserSettings

	{
		private string _semantic;
		private ProjectViewModel _projectViewModel;

		public abstract bool IsInteractive { get; }
		public abstract string UserSettingsId { get; }
		public abstract string Id { get; }

		protected abstract ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> CreateNode();

		public Factory( string semantic, string name, string description = null) : base(name, description)
		{
			this._semantic = semantic;
		}

		/// <summary>
		/// Decided from the runtime type name, case-insensitively, so any subclass whose name
		/// contains "cad" takes the CAD branch in AddNodeToProject.
		/// </summary>
		public bool IsCADFactory => GetType().Name.ToLower().Contains("cad");

		public string Semantic => _semantic;

		public ProjectViewModel ProjectViewModel
		{
			get => _projectViewModel;
			set => _projectViewModel = value;
		} 

		/// <summary>
		/// Written only by Activate, so AddNodeToProject uses whatever the latest Activate call
		/// stored.
		/// </summary>
		public MatrixD3 NodeParentGlobalTransformation { get; private set; }

		public virtual IEnumerable<IProperty> NodeProperties
		{
			get { yield break; }
		}

		public override ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> CreateObject()
		{
			var node = CreateNode();
			// A null node is returned as it is, without a semantic.
			if( !TypeHelper.IsNull( node))
			{
				Project.Helper.SetSemantic(node, _semantic);
			}
			return node;
		}

		public virtual void SetDefaultValues()
		{
		}

		public virtual void CopyNodeProperties( ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> oldNode, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> newNode)
		{
		}

		public void Activate( ProjectViewModel projectViewModel, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> nodeParent)
		{
			ValidationHelper.ValidateNonNullArgument( projectViewModel, "projectViewModel");

			ProjectViewModel = projectViewModel;
			// Without a parent, identity is stored, so an interactive non-CAD wrapper is placed at
			// the scene origin.
			if( nodeParent != null)
				NodeParentGlobalTransformation = nodeParent.GlobalTransformation.ToMatrixD3();
			else
				NodeParentGlobalTransformation = MatrixD3.Identity;

			// Runs last, so overrides can already read ProjectViewModel and
			// NodeParentGlobalTransformation.
			DoActivate();
		}

		/// <summary>
		/// Puts the node at <paramref name="index"/> among the parent's children, or after them
		/// with a negative index.
		/// </summary>
		public virtual void AddNodeToParent( ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> nodeParent, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, int index = -1)
		{
			// An index past the end also appends instead of throwing: with 3 children, index 5
			// appends, index 3 inserts at the end and index 0 inserts first.
			if( index < 0 || index > nodeParent.Children.Count)
				nodeParent.Children.Add( sceneNode);
			else
				nodeParent.Children.Insert( index, sceneNode);
		}

		public virtual void RemoveNodeFromParent( ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> nodeParent, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode)
		{
			nodeParent.Children.Remove( sceneNode);
		}

		protected virtual bool ApplyCADDrawingOffset => false;

		protected virtual void DoActivate()
		{
		}

		string IHaveUserSettings.Id => UserSettingsId;

		public virtual bool AddX2ToCADGeometry => false;

		public virtual void ProcessUserSettings(IEnumerable<IUserSettings> userSettings)
		{
		}

		public virtual void GetUserSettings(List<IUserSettings> userSettings)
		{
		}

		protected static void ApplyInverseParentTransformation( ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> newNode, ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> parentNode)
		{
			// If there is no parent, or the parent has no inverse transformation, the node stays
			// unchanged. A node without a transformation takes the inverse as it is. Otherwise its
			// own transformation is prepended to the inverse.
			var inverseParentNodeTransformation = parentNode?.InverseGlobalTransformation;
			if( inverseParentNodeTransformation == null)
				return;
			if (TypeHelper.IsNull(newNode.Transformation))
				newNode.Transformation = inverseParentNodeTransformation;
			else
				newNode.Transformation = inverseParentNodeTransformation.Prepend(newNode.Transformation);
		}

		protected void AddNodeToProject(ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode, ISceneManager<LorsaRa.Math.LinearAlgebra.Vector3> sceneManager)
		{
			var node = new SceneNode<LorsaRa.Math.LinearAlgebra.Vector3>();
			// The wrapper, not the created node, stores this factory under
			// Helper.InteractiveFactoryProperty.
			node.DP.SetValueFast(Helper.InteractiveFactoryProperty, this);
			node.Children.Add( sceneNode);

			if (IsInteractive)
			{
				if (IsCADFactory)
				{
					if (AddX2ToCADGeometry)
					{
						// The X2 part of the parent offset becomes a Y shift of the node itself. A
						// parent offset with X2 = 2.5 moves the node by (0, 2.5, 0).
						var pushUpDistance = NodeParentGlobalTransformation.Offset.X2;
						sceneNode.Transform(MatrixD3.Translation(0, pushUpDistance, 0));
					}
				}
				else
					node.Transformation = NodeParentGlobalTransformation;
			}

			sceneManager.Root.Children.Add( node);
		}

		public virtual bool SupportsMultiCreation(ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>[] shadowGroupParents)
		{
			// By default multi-creation is allowed for any set of parents.
			return true;
		}
	}
}
