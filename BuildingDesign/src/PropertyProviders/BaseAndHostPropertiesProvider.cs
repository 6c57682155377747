/*
 * Builds the property lists shown for items in the sample app by combining a set of per-item
 * providers with post-processing steps. AddDefaultProviders registers the providers, but only when
 * it is called. The base class collects their properties, and then every action in
 * PropertiesProcessors runs in list order on that combined list. The constructor registers one
 * processor, which hides the frame material of openings that have no frame.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using LorsaRa.Common.Collections;

namespace BuildingDesign.PropertyProviders
{
    /// <summary>
    /// Specializd properties provider for the BuildingDesignSampleApp.
    /// </summary>
    public class BaseAndHostPropertiesProvider : RegisterWeakEventGroupPropertiesProvider
    {

        #region contruction/termination
        public BaseAndHostPropertiesProvider() {
            // The list is created before any processing can happen. Processors appended later run
            // after the frame-material removal and see its result.
            PropertiesProcessors = new List<Action<object, List<IProperty>>>();
            PropertiesProcessors.Add(RemoveFrameMaterialIfNoFrameIsUsed);
        }
        #endregion
        #region properties

        /// <summary>
        /// The processors called in <see cref="DoPropertiesOf"/> for every item.
        /// </summary>
        public List<Action<object, List<IProperty>>> PropertiesProcessors { get; private set; }

        #endregion
        #region methods
        /// <summary>
        /// Adds the default property providers.
        /// </summary>
        public void AddDefaultProviders() {
            // Providers are added in this order, which may affect the order of their
            // contributions.
            PropertyProviders.Add(new MultiItemProxyPropertiesProvider());
            PropertyProviders.Add(new ProjectPropertyProvider());
            PropertyProviders.Add(new SceneNodePropertiesProvider());
            PropertyProviders.Add(new GeometryNodePropertiesProvider());
            PropertyProviders.Add(new RoomNodePropertiesProvider());
            PropertyProviders.Add(new OpeningNodePropertiesProvider());
            PropertyProviders.Add(new TextNodePropertiesProvider());
            PropertyProviders.Add(new WallNodePropertiesProvider());
            // The grid factory provider is given its own GeometryNodePropertiesProvider instance,
            // separate from the one registered above.
            PropertyProviders.Add(new GridNodeFactoryPropertiesProvider(new GeometryNodePropertiesProvider()));
            PropertyProviders.Add(new OpeningGridNodePropertiesProvider());
        }

        protected override void DoPropertiesOf(object item, List<IProperty> properties) {
            base.DoPropertiesOf(item, properties);
            // The base call has already filled properties, so each processor edits the full list
            // in place rather than a partial one.
            foreach (var action in PropertiesProcessors) {
                action(item, properties);
            }
        }

        private static void RemoveFrameMaterialIfNoFrameIsUsed(object item, List<IProperty> properties) {
            var node = item as ISceneNode<Vector3>;
            // Items that are not scene nodes give null here, which never equals "Opening", so they
            // are left untouched.
            if (node?.Semantic() == "Opening") {
                var factory = node as SceneNodeFactory<Vector3>;
                if (factory != null) {
                    // A factory carries its opening data on its template, so the frame is read
                    // from the template node instead.
                    node = factory.Template;
                }
                OpeningFrame openingFrame = node.Value<OpeningFrame>(BuildingDesign.Opening.Helper.OpeningFrameProperty);
                if (openingFrame == null || openingFrame.IsNoFrame()) { 
                     // The match is by suffix, so any property whose name ends with the
                     // frame-material name is removed. Properties with a null Name are kept.
                     properties.Remove(p => p.Name != null && p.Name.EndsWith(BuildingDesign.Opening.Helper.OpeningFrameMaterialProperty.Property.Name));
                }
            }
        }
        #endregion
    }
}
