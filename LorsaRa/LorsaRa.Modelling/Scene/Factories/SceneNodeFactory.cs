using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene.Factories
{
	/// <summary>
	/// A factory that makes a node from points the user confirms in the viewer. When it is
	/// enabled it makes the node (<see cref="EditedNode"/>) and hands it to the editor
	/// (<see cref="AddNodeToEditor"/>); each state then shapes the node from the confirmed point.
	/// Cancelling takes the node out again (<see cref="RemoveNodeFromEditor"/>).
	/// <para>
	/// The factory also edits the nodes of its kind through handles (manipulation nodes) put on
	/// their points: moving a handle changes the node (<see cref="UpdateManipulatedNode"/>).
	/// </para>
	/// </summary>
	public abstract class SceneNodeFactory<V> : ObservableWithStateMachine<V>, ISceneNodeFactory<V>
		where V : struct
	{
		/// <summary>
		/// The factory that owns a manipulation node.
		/// </summary>
		public static readonly DynamicProperty SceneNodeFactoryProperty = DynamicProperty.Register<SceneNodeFactory<V>>("SceneNodeFactory", typeof(SceneNodeFactory<V>), null);

		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ISceneNode<V>, object> _modelledNodes = new System.Runtime.CompilerServices.ConditionalWeakTable<ISceneNode<V>, object>();

		readonly List<SceneNodeData> _sceneNodesData = new List<SceneNodeData>();
		ISceneNode<V> _editedNode;
		FactoryMode[] _factoryModes;
		FactoryMode _activeFactoryMode;
		bool _isModelling;
		bool _isAddingPoint;
		string _addPointState;
		int _updatingManipulationNodes;

		protected SceneNodeFactory()
		{
			AddNodeToEditor = (node, sceneManager) => sceneManager.Root.Children.Add(node);
			RemoveNodeFromEditor = (node, sceneManager) => node.RemoveFromParent();
		}

		/// <summary>
		/// The key of the factory (of its command): the name of its type without "NodeFactory",
		/// as "Cuboid" for <c>CuboidNodeFactory</c>.
		/// </summary>
		public virtual string Id => GetType().Name.Replace("NodeFactory", "");

		public Action<ISceneNode<V>, ISceneManager<V>> AddNodeToEditor { get; set; }

		public Action<ISceneNode<V>, ISceneManager<V>> RemoveNodeFromEditor { get; set; }

		public ISceneNode<V> ManipulationNodeTemplate { get; set; }

		public ISceneNode<V> EdgeMidPointTemplate { get; set; }

		/// <summary>
		/// The node being made (or, while a point is added, edited).
		/// </summary>
		public ISceneNode<V> EditedNode
		{
			get => _editedNode;
			set => SetValue(nameof(EditedNode), !ReferenceEquals(value, _editedNode), value, ref _editedNode);
		}

		#region Factory modes

		public FactoryMode[] FactoryModes => _factoryModes ??= CreateFactoryModes();

		/// <summary>
		/// The way the points are taken; the states depend on it.
		/// </summary>
		public FactoryMode ActiveFactoryMode
		{
			get => _activeFactoryMode ??= FactoryModes.FirstOrDefault();
			set
			{
				if (SetValue(nameof(ActiveFactoryMode), !ReferenceEquals(value, ActiveFactoryMode), value, ref _activeFactoryMode))
				{
					ResetStates();
				}
			}
		}

		protected virtual FactoryMode[] CreateFactoryModes() => Array.Empty<FactoryMode>();

		#endregion

		#region Making the node

		public abstract ISceneNode<V> CreateObject();

		/// <summary>
		/// True when <paramref name="node"/> is worth keeping at the end of the modelling.
		/// </summary>
		protected virtual bool IsNodeValid(ISceneNode<V> node) => node != null;

		/// <summary>
		/// True when cancelling removes the edited node from the editor.
		/// </summary>
		protected virtual bool RemoveEditedNodeOnCancel() => true;

		/// <summary>
		/// True for a node a factory is making now (the cursor is not put onto it).
		/// </summary>
		internal static bool IsBeingModelled(ISceneNode<V> node) => _modelledNodes.TryGetValue(node, out _);

		void SetModelled(bool modelled)
		{
			if (_editedNode == null)
			{
				return;
			}
			if (modelled)
			{
				_modelledNodes.AddOrUpdate(_editedNode, null);
			}
			else
			{
				_modelledNodes.Remove(_editedNode);
			}
		}

		/// <summary>
		/// Makes the node to be edited.
		/// </summary>
		protected virtual ISceneNode<V> CreateNode() => CreateObject();

		/// <summary>
		/// Starts the next enabling in <paramref name="state"/> (followed by the end), editing
		/// <see cref="EditedNode"/> instead of making a node.
		/// </summary>
		internal void StartInAddPointState(string state)
		{
			_addPointState = state;
		}

		protected override string[] StatesOnEnable()
		{
			return _addPointState != null ? new[] { _addPointState, EndState } : base.StatesOnEnable();
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			if (propertyName == nameof(IsEnabled))
			{
				if (IsEnabled)
				{
					_isAddingPoint = _addPointState != null;
					if (!_isAddingPoint)
					{
						RemoveAllManipulationNodes();
						EditedNode = CreateNode();
						SetModelled(true);
						if (EditedNode != null && Observable != null)
						{
							AddNodeToEditor?.Invoke(EditedNode, Observable.SceneManager);
						}
					}
					_isModelling = true;
					base.DoOnPropertyChanged(propertyName, newValue, oldValue);
					_addPointState = null;
					return;
				}
				if (_isModelling)
				{
					_isModelling = false;
					Cancel();
				}
			}
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
		}

		protected override void Cancel()
		{
			_isModelling = false;
			SetModelled(false);
			if (!_isAddingPoint && EditedNode != null && RemoveEditedNodeOnCancel() && Observable != null)
			{
				RemoveNodeFromEditor?.Invoke(EditedNode, Observable.SceneManager);
				EditedNode = null;
			}
		}

		protected override void OnModellingFinished()
		{
			_isModelling = false;
			SetModelled(false);
			if (!_isAddingPoint && !IsNodeValid(EditedNode))
			{
				if (EditedNode != null && Observable != null)
				{
					RemoveNodeFromEditor?.Invoke(EditedNode, Observable.SceneManager);
				}
				EditedNode = null;
			}
		}

		#endregion

		/// <summary>
		/// The working plane replaced by the working line of an extrusion.
		/// </summary>
		internal WorkingPlane<V> ReplacedWorkingPlane { get; set; }

		internal bool HasReplacedWorkingPlane { get; set; }

		#region Cursor

		/// <summary>
		/// The cursor in the space the edited node is placed in (the space of its parent).
		/// </summary>
		public V CursorPositionRelativeToCreatedNode()
		{
			V position = Observable.CursorPositionInWorld;
			EditedNode?.Parent?.InverseGlobalTransformation?.TransformPoint(ref position);
			return position;
		}

		/// <summary>
		/// The normal of the surface under the cursor in the space the edited node is placed in.
		/// </summary>
		public V CursorNormalRelativeToCreatedNode()
		{
			V normal = Observable.CursorNormalInWorld;
			EditedNode?.Parent?.InverseGlobalTransformation?.TransformVector(ref normal);
			return normal;
		}

		/// <summary>
		/// The cursor in the space of the edited node.
		/// </summary>
		public V CursorPositionInEditedNodeSpace()
		{
			V position = Observable.CursorPositionInWorld;
			EditedNode?.InverseGlobalTransformation?.TransformPoint(ref position);
			return position;
		}

		#endregion

		#region Manipulation nodes

		/// <summary>
		/// A node edited through handles.
		/// </summary>
		public class SceneNodeData
		{
			public SceneNodeData(ISceneNode<V> sceneNode, IGeometry<V> geometry, List<ISceneNode<V>> manipulationNodes)
			{
				SceneNode = sceneNode;
				Geometry = geometry;
				ManipulationNodes = manipulationNodes;
			}

			public ISceneNode<V> SceneNode { get; }

			public IGeometry<V> Geometry { get; }

			/// <summary>
			/// The handles, in the order of the points they stand for.
			/// </summary>
			public List<ISceneNode<V>> ManipulationNodes { get; }
		}

		/// <summary>
		/// Shows handles on <paramref name="node"/>; false when the factory does not edit it.
		/// </summary>
		public bool AddManipulationNodes(ISceneNode<V> node)
		{
			var manipulationNodes = new List<ISceneNode<V>>();
			CreateManipulationNodes(node, manipulationNodes, out IGeometry<V> geometry);
			return AddManipulationNodes(node, geometry, manipulationNodes);
		}

		/// <summary>
		/// Shows handles on the points of <paramref name="geometry"/> of <paramref name="node"/>;
		/// false when the factory does not edit it.
		/// </summary>
		public bool AddManipulationNodes(ISceneNode<V> node, IGeometry<V> geometry)
		{
			var manipulationNodes = new List<ISceneNode<V>>();
			CreateManipulationNodes(node, manipulationNodes, geometry);
			return AddManipulationNodes(node, geometry, manipulationNodes);
		}

		bool AddManipulationNodes(ISceneNode<V> node, IGeometry<V> geometry, List<ISceneNode<V>> manipulationNodes)
		{
			if (node == null || manipulationNodes.Count == 0 || Observable == null)
			{
				return false;
			}
			var data = new SceneNodeData(node, geometry, manipulationNodes);
			_updatingManipulationNodes++;
			try
			{
				UpdateManipulationNodes(node, geometry, manipulationNodes);
			}
			finally
			{
				_updatingManipulationNodes--;
			}
			foreach (var manipulationNode in manipulationNodes)
			{
				manipulationNode.DP.SetValueFast(SceneNodeFactoryProperty, this);
				manipulationNode.PropertyChanged += OnManipulationNodePropertyChanged;
				Observable.SceneManager.Root.Children.Add(manipulationNode);
			}
			node.PropertyChanged += OnManipulatedNodePropertyChanged;
			_sceneNodesData.Add(data);
			return true;
		}

		/// <summary>
		/// Takes all handles of the factory out of the scene.
		/// </summary>
		public void RemoveAllManipulationNodes()
		{
			foreach (var data in _sceneNodesData.ToArray())
			{
				RemoveManipulationNodes(data);
			}
		}

		void RemoveManipulationNodes(SceneNodeData data)
		{
			data.SceneNode.PropertyChanged -= OnManipulatedNodePropertyChanged;
			foreach (var manipulationNode in data.ManipulationNodes)
			{
				manipulationNode.PropertyChanged -= OnManipulationNodePropertyChanged;
				manipulationNode.RemoveFromParent();
			}
			_sceneNodesData.Remove(data);
		}

		/// <summary>
		/// Removes the point of the handle <paramref name="manipulationNode"/> from its node.
		/// </summary>
		public void RemovePoint(ISceneNode<V> manipulationNode)
		{
			var data = _sceneNodesData.FirstOrDefault(d => d.ManipulationNodes.Contains(manipulationNode));
			if (data != null && RemovePoint(data, manipulationNode))
			{
				RecreateManipulationNodes(data);
			}
		}

		/// <summary>
		/// Lets the user add a point to <paramref name="node"/>, which shows handles of the
		/// factory; false when it shows none.
		/// </summary>
		public bool AddPoint(ISceneNode<V> node, object parameter)
		{
			var data = _sceneNodesData.FirstOrDefault(d => ReferenceEquals(d.SceneNode, node));
			return data != null && AddPoint(data, data.ManipulationNodes.FirstOrDefault(), parameter);
		}

		/// <summary>
		/// Removes the point of <paramref name="manipulationNode"/>; false when nothing changed.
		/// </summary>
		protected virtual bool RemovePoint(SceneNodeData nodeData, ISceneNode<V> manipulationNode) => false;

		/// <summary>
		/// Starts adding a point to the node of <paramref name="nodeData"/>; false when the node
		/// takes no point.
		/// </summary>
		protected virtual bool AddPoint(SceneNodeData nodeData, ISceneNode<V> manipulationNode, object parameter) => false;

		/// <summary>
		/// Makes the handles of <paramref name="manipulatedNode"/> and tells the geometry they
		/// stand for.
		/// </summary>
		protected virtual void CreateManipulationNodes(ISceneNode<V> manipulatedNode, List<ISceneNode<V>> manipulationNodes, out IGeometry<V> geometry)
		{
			geometry = (manipulatedNode as IGeometryNode<V>)?.Geometry;
			CreateManipulationNodes(manipulatedNode, manipulationNodes, geometry);
		}

		/// <summary>
		/// Makes the handles of the points of <paramref name="geometry"/>.
		/// </summary>
		protected virtual void CreateManipulationNodes(ISceneNode<V> manipulatedNode, List<ISceneNode<V>> manipulationNodes, IGeometry<V> geometry)
		{
		}

		/// <summary>
		/// Puts the handles onto the points they stand for; false when they do not match.
		/// </summary>
		protected virtual bool UpdateManipulationNodes(ISceneNode<V> manipulatedNode, IGeometry<V> geometry, List<ISceneNode<V>> manipulationNodes) => false;

		/// <summary>
		/// Changes the node after the handle <paramref name="changedNodeIndex"/> was moved.
		/// </summary>
		protected virtual void UpdateManipulatedNode(SceneNodeData sceneNodeData, int changedNodeIndex)
		{
		}

		void RecreateManipulationNodes(SceneNodeData data)
		{
			RemoveManipulationNodes(data);
			if (data.Geometry != null)
			{
				AddManipulationNodes(data.SceneNode, data.Geometry);
			}
			else
			{
				AddManipulationNodes(data.SceneNode);
			}
		}

		void OnManipulationNodePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (_updatingManipulationNodes > 0 || e.PropertyName != nameof(ISceneNode<V>.Transformation))
			{
				return;
			}
			var manipulationNode = (ISceneNode<V>)sender;
			var data = _sceneNodesData.FirstOrDefault(d => d.ManipulationNodes.Contains(manipulationNode));
			if (data == null)
			{
				return;
			}
			_updatingManipulationNodes++;
			try
			{
				UpdateManipulatedNode(data, data.ManipulationNodes.IndexOf(manipulationNode));
				UpdateManipulationNodes(data.SceneNode, data.Geometry, data.ManipulationNodes);
			}
			finally
			{
				_updatingManipulationNodes--;
			}
		}

		void OnManipulatedNodePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (_updatingManipulationNodes > 0)
			{
				return;
			}
			var data = _sceneNodesData.FirstOrDefault(d => ReferenceEquals(d.SceneNode, sender));
			if (data == null)
			{
				return;
			}
			_updatingManipulationNodes++;
			try
			{
				if (!UpdateManipulationNodes(data.SceneNode, data.Geometry, data.ManipulationNodes))
				{
					// The points changed in number: the handles are made again.
					RecreateManipulationNodes(data);
				}
			}
			finally
			{
				_updatingManipulationNodes--;
			}
		}

		#endregion
	}
}
