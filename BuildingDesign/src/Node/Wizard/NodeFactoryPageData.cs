/*
 * Holds the factories offered by the wizard and the selected one. Each factory that becomes
 * selected, through the constructor or a later NodeFactory change, gets its default values set and
 * has its PropertyChanged hooked, so every edit makes ParentData rebuild the node. A deselected
 * factory is unhooked, and if it is not interactive its ProjectViewModel is cleared.
 */
using BuildingDesign.Node.Factories;
using LorsaRa.Common.Events;
using LorsaRa.Common.UserSettings;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using System.ComponentModel;
using LorsaRa.Common.MVVM;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BuildingDesign.Node.Wizard
{
	public class NodeFactoryPageData : SimpleWizardSubDataBase<Data>
	{
		public NodeFactoryPageData(Data parentData, Factory[] availableNodeFactories, Factory nodeFactory = null)
			: base( parentData)
		{
			_availableNodeFactories = availableNodeFactories;
			_nodeFactory = nodeFactory;

			// The constructor writes the field directly, so this repeats the hookup that
			// DoOnPropertyChanged performs for later selections.
			if( nodeFactory != null)
			{
				nodeFactory.SetDefaultValues();
				nodeFactory.PropertyChanged += OnNodeFactoryPropertyChanged;
			}
		}

		private Factory _nodeFactory;

		public Factory NodeFactory
		{
			get => _nodeFactory;

			set => SetValue(nameof(NodeFactory), _nodeFactory != value, value, ref _nodeFactory, true);
		}

		private Factory[] _availableNodeFactories;
		public Factory[] AvailableNodeFactories
		{ 
			get => _availableNodeFactories;
		}

		public override void Clear()
		{
			// This only drops the factory list before base.Clear runs.
			_availableNodeFactories = null;
			base.Clear();
		}

		protected virtual void OnNodeFactoryPropertyChanged( object sender, PropertyChangedEventArgs e)
		{
			// Fires on any factory property, whatever its name.
			ParentData.CreateNode();
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue=null, object oldValue=null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);

			if (propertyName == nameof(NodeFactory))
			{
				// A null new value is skipped; only a real factory is reset and hooked.
				if ((newValue as Factory) is {} newNodeFactory)
				{
					newNodeFactory.SetDefaultValues();
					newNodeFactory.PropertyChanged += OnNodeFactoryPropertyChanged;
				}

				if ((oldValue as Factory) is {} oldNodeFactory)
				{
					oldNodeFactory.PropertyChanged -= OnNodeFactoryPropertyChanged;
					// Interactive factories keep their ProjectViewModel after they are deselected.
					if (!oldNodeFactory.IsInteractive)
						oldNodeFactory.ProjectViewModel = null;
				}
			}
		}
	}
}
