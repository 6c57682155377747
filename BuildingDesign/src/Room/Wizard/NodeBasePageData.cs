using LorsaRa.Common;
using LorsaRa.Common.Factories;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Properties;

namespace BuildingDesign.Room.Wizard
{
    /// <summary>
    /// Provides data page that is used to configure base properties of the node
    /// </summary>
    public class NodeBasePageData : BuildingDesign.Node.Wizard.NodeBasePageData
    {
        /// <summary>
        /// Initiates services for property value suggestions
        /// </summary>
        static NodeBasePageData()
        {
            // Register proeprty suggestions for general group
            PropertyValueSuggestionsServiceFactory.RegisterGroup(SceneItem.NameProperty, typeof(NodeBasePageData), typeof(Room));
        }

        /// <summary>
        /// Construct new instance of the <see cref="NodeBasePageData"/>
        /// </summary>
        /// <param name="parentData">Parent with with data will be shared</param>
        /// <param name="propertyProvider">Provides info on dynamic property this type needs to store</param>
        public NodeBasePageData(BuildingDesign.Node.Wizard.Data parentData, IPropertyProvider propertyProvider) : base(parentData, propertyProvider)
        {

        }

        protected override bool FilterOutProperty(IProperty property)
        {
            if (base.FilterOutProperty(property))
                return true;
            string group = Metadata.GetGroupText(property, null);
            // Only properties from the general group are kept on this page. Properties from other
            // groups are left to other pages, such as the dynamic properties page.
            return group != LorsaRa.Common.Properties.Resources.Group_General;
        }
    }
}
