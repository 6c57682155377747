using BuildingDesign.CAD;
using BuildingDesign.Project;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using LorsaRa.Common.Collections;
using LorsaRa.UI.WPF.Wizard;

namespace BuildingDesign.Node.Wizard
{
	/// <exclude/>
	[SuppressMessage("Design", "RCS1175:Unused this parameter.", Justification = "<Pending>")]
	public abstract class Data : SimpleWizardDataBase
	{
		#region Fields

		/// <summary>
		/// Base for wizards that create a scene node through a factory page and then show it on a
		/// node page.
		/// </summary>
		public static IProperty NodeIProperty =
			LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Data>(nameof(Node));

		private ProjectViewModel _projectViewModel;

		private ISceneNode<Vector3> _nodeParent;

		private int _startingPageIndex;

		private ISceneNode<Vector3> _node;
		#endregion Fields

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Data"/> class.
		/// </summary>
		/// <param name="projectViewModel">The view model.</param>
		/// <param name="nodeParent"></param>
		public Data(ProjectViewModel projectViewModel, ISceneNode<Vector3> nodeParent)
			: base(null)
		{
			ValidationHelper.ValidateNonNullArgument(projectViewModel, nameof(projectViewModel));
			_projectViewModel = projectViewModel;
			_nodeParent = nodeParent;
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Generated node.
		/// </summary>
		public ISceneNode<Vector3> Node
		{
			get => _node;
			set => SetValue(nameof(Node), _node != value, value, ref _node);
		}

		/// <summary>
		/// Node parent set in constructor. Could be changed to Module in OnPosition if stored in ProjectViewModel when wizard started.
		/// </summary>
		public ISceneNode<Vector3> NodeParent
		{
			get => _nodeParent;
		}

		public abstract string Context { get; }

		public NodeFactoryPageData NodeFactoryPage
			=> Pages.OfType<NodeFactoryPageData>().FirstOrDefault();

		public NodeBasePageData NodeBasePage
			=> Pages.OfType<NodeBasePageData>().FirstOrDefault();

		public ProjectViewModel ProjectViewModel => _projectViewModel;

		#endregion Properties

		#region Methods

		/// <inheritdoc/>
		public override bool CanFinish()
		{
			if (Node == null)
			{
				return false;
			}

			return base.CanFinish();
		}

		/// <inheritdoc/>
		public override bool CanGoNext()
		{
			if (CurrentPage is NodeFactoryPageData && NodeFactoryPage.NodeFactory.IsNull())
			{
				return false;
			}

			return base.CanGoNext();
		}

		/// <inheritdoc/>
		public override bool CanGoBack()
		{
			// Pages before the starting index set in SetPages cannot be reached by going back.
			return Pages.CurrentIndex > _startingPageIndex
					&& base.CanGoBack();
		}

		/// <inheritdoc/>
		public override void Clear()
		{
			// The factory's settings are stored before the factory is cleared below, so they can
			// still be read.
			if (NodeFactoryPage?.NodeFactory != null)
			{
				LorsaRa.Common.UserSettings.Helper.StoreSettings(NodeFactoryPage.NodeFactory);
			}
			NodeBasePage?.Clear();
			_nodeParent = null;
			Node = null;
			if (NodeFactoryPage != null)
			{
				NodeFactoryPage.NodeFactory = null;
			}
			_projectViewModel = null;
			// Called last, after the pages and node have been cleared, since the clearing above
			// reads the pages.
			base.Clear();
		}

		/// <inheritdoc/>
		public override void GoNext()
		{
			NodeFactoryPageData currentPageBeforeGoingNext = CurrentPage as NodeFactoryPageData;
			base.GoNext();
			// The node is made on entering the node page, from the factory chosen on the page
			// before.
			if (CurrentPage is NodeBasePageData)
			{
				CreateNode();
			}

			// An interactive factory makes its node in the scene or in CAD: it is activated on the
			// node's parent and the wizard closes; the factory opens it again past this page.
			if (currentPageBeforeGoingNext != null && currentPageBeforeGoingNext.NodeFactory.IsInteractive && currentPageBeforeGoingNext.ParentData.Node == null)
			{
				currentPageBeforeGoingNext.NodeFactory.Activate(ProjectViewModel, NodeParent);
				NavigateBack(true);
			}
		}

		/// <inheritdoc/>
		public override void GoBack()
		{
			base.GoBack();
			if (CurrentPage is NodeFactoryPageData nodeFactoryPageData && !nodeFactoryPageData.IsNull() && !nodeFactoryPageData.ParentData.IsNull()) // Rough handling of 3 pages
			{
				// Coming back to the factory page drops the node, so going forward again creates a
				// new one.
				nodeFactoryPageData.ParentData.Node = null;
			}
		}

		public void CreateNodeIfFactoryIsInteractive() // For functions called upon navigation like adding Doors to Wall
		{
			if (NodeFactoryPage is not { } page)
			{
				return;
			}
			if (page.NodeFactory != null && page.NodeFactory.IsInteractive)
			{
				CreateNode();
				// False only when null thus cancelled
				if (Node == null)
				{
					// A null node means the interactive pick was cancelled, so the wizard goes
					// back to the first page.
					Pages.CurrentIndex = 0;
				}
			}
		}

		public void UpdateNodeParentFromProject() // For functions called upon navigation like adding Doors to Wall
		{
			_nodeParent = GetNodeParentFromProject();
		}

		public void CreateNode()
		{
			var generator = NodeFactoryPage?.NodeFactory;
			if (generator == null)
			{
				return;
			}
			if (NodeParent == null)
			{
				UpdateNodeParentFromProject();
			}

			// Interactive factories are not activated here.
			if (!generator.IsInteractive)
			{
				generator.Activate(ProjectViewModel, NodeParent);
			}

			ISceneNode<Vector3> newNode;
			// A factory without a view model borrows this one only for the duration of the call.
			// It is reset afterwards so the factory holds no reference to it.
			if (generator.ProjectViewModel == null)
			{
				generator.ProjectViewModel = ProjectViewModel;
				newNode = generator.CreateObject();
				generator.ProjectViewModel = null;
			}
			else
			{
				newNode = generator.CreateObject();
			}

			// Match properties of the same wizard when returning and repeating Wizard operation
			if (Node != null && newNode != null)
				generator.CopyNodeProperties(Node, newNode);

			Node = newNode;
		}

		/// <summary>
		///
		/// </summary>
		/// <param name="startingIndex"></param>
		/// <param name="pages"></param>
		public void SetPages(int startingIndex, params IViewModel[] pages)
		{
			foreach (var newPage in pages)
			{
				Pages.Add(newPage);
			}

			_startingPageIndex = startingIndex;
			Pages.CurrentIndex = startingIndex;
		}

		/// <summary>
		/// Ensures that the Camera zooms fully into the Room, without the parts skewed in perspective or obstructed by the Ceiling elements.
		/// Attribute Semantic="Room" needed in the Scene.
		/// </summary>
		protected void ZoomToParentRoom(ISceneNode<Vector3> node)
		{
			// Only nodes placed on a surface in a room zoom to that room.
			if (node is not GridNodeOnSurfaceInRoomFactory)
			{
				return; // Room, Curved office, etc. will zoom into themselves
			}
			var parentRoom = node.FindSemanticParent("Room");
			if (parentRoom.IsNull())
			{
				return;
			}
			ProjectViewModel.ZoomCamera(parentRoom.GlobalBoundingBox);
		}

		/// <inheritdoc/>
		protected virtual void OnNodeChanged(ISceneNode<Vector3> oldValue, ISceneNode<Vector3> newValue)
		{
			NodeBasePage?.NotifyPropertiesChanged();
		}

		/// <exclude/>
		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (propertyName == nameof(Node))
			{
				OnNodeChanged(oldValue as ISceneNode<Vector3>, newValue as ISceneNode<Vector3>);
			}
		}

		protected virtual ISceneNode<Vector3> GetNodeParentFromProject()
		{
			return null;
		}
		#endregion Methods
	}
}
