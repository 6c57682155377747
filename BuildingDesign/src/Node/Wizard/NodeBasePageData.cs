/*
 * Wizard page data that lists the properties a user can edit while creating a node. It first
 * yields the selected factory's own properties, prefixed with NodeFactoryProperty. It then yields
 * the properties the provider reports for the parent data's node, prefixed with
 * ParentDataNodeProperty, except those that FilterOutProperty rejects. The list is rebuilt on
 * every enumeration, so NotifyPropertiesChanged must be called when the factory or node changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Node.Factories;
using BuildingDesign.PropertyProviders;
using BuildingDesign.Node.Wizard;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BuildingDesign.Node.Wizard
{
	public class NodeBasePageData : SimpleWizardSubDataBase<Data>
	{
		private IPropertyProvider _propertiesProvider;

		/// <summary>
		/// Path prefix that points from this page to its NodeFactory.
		/// </summary>
		public static IProperty NodeFactoryProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<NodeBasePageData>( nameof(NodeFactory));
		/// <summary>
		/// Path prefix that points through the parent data to its node.
		/// </summary>
		public static IProperty ParentDataNodeProperty = LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(ParentDataProperty, Data.NodeIProperty);

		public NodeBasePageData( Data parentData, IPropertyProvider propertiesProvider )
			: base( parentData )
		{
			_propertiesProvider = propertiesProvider;
		}

		/// <summary>
		/// Null when the parent data, its factory page or the chosen factory is missing; in that
		/// case no factory properties are listed.
		/// </summary>
		public Factory NodeFactory => ParentData?.NodeFactoryPage?.NodeFactory;

		public sealed override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				if (NodeFactory != null)
				{
					foreach (var property in NodeFactory.NodeProperties)
					{
						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty(NodeFactoryProperty, property);
					}
				}

				if( ParentData.Node != null )
				{
					var properties = _propertiesProvider.PropertiesOf( ParentData.Node);
					foreach( var property in properties)
					{
						if( FilterOutProperty( property))
							continue;

						yield return LorsaRa.Common.PropertyDefinitions.Helper.SubProperty( ParentDataNodeProperty, property);
					}
				}
			}
		}

		public void NotifyPropertiesChanged()
		{
			OnPropertyChanged( nameof(AvailableProperties));
		}

		/// <summary>
		/// The four named placement properties are matched by reference, and any offset or rotation
		/// property by type. Overrides can change which node properties are hidden.
		/// </summary>
		protected virtual bool FilterOutProperty( IProperty property)
		{
			return ReferenceEquals( property, SceneNode<LorsaRa.Math.LinearAlgebra.Vector3>.TransformationProperty) ||
				ReferenceEquals( property, Helper.CADPositionProperty) ||
				ReferenceEquals( property, Helper.CADRotationProperty) ||
				ReferenceEquals( property, Helper.CADDrawingOffsetProperty) ||
				property is TransformationOffsetProperty ||
                property is TransformationRotationProperty;
		}
	}
}
