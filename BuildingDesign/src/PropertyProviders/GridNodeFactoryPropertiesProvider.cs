/*
 * Builds the property list for a 3D scene node factory that has a template. The template's own
 * properties come from a separate provider and are wrapped as sub-properties of the factory's
 * template property. Plain grid node factories also get an orientation choice, and number-format
 * settings are passed on to the template provider. The nested configuration property reads and
 * writes a factory's width and depth directions together as one vector pair, chosen from a fixed
 * option list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;


namespace BuildingDesign.PropertyProviders
{
    public class GridNodeFactoryPropertiesProvider : PropertyProvider, IProviderWithNumberFormatSupport
    {
        /// <summary>
        /// Provider asked for the properties of each factory's template; it also receives
        /// number-format changes.
        /// </summary>
        private PropertyProvider _templatePropertyProvider;

        public GridNodeFactoryPropertiesProvider(PropertyProvider templatePropertyProvider)
        {
            _templatePropertyProvider = templatePropertyProvider;
        }

        #region IProviderWithNumberFormatSupport implementation

        public void SetNumberFormat(string numberFormat)
        {
            // The format is forwarded only when the template provider supports number formats;
            // otherwise the call has no effect.
            if (_templatePropertyProvider is IProviderWithNumberFormatSupport)
                (_templatePropertyProvider as IProviderWithNumberFormatSupport).SetNumberFormat(numberFormat);
        }

        #endregion

        protected override bool DoIsValid(object item)
        {
            var factory = item as SceneNodeFactory<Vector3>;

            // Items that are not Vector3 factories, or factories without a template, are rejected,
            // because the property list is built from the template's properties.
            if (TypeHelper.IsNull(factory) || factory.Template is null)
                return false;

            return true;
        }

        protected override void DoPropertiesOf(object item, List<IProperty> properties)
        {
            var factory = item as SceneNodeFactory<Vector3>;

            // Template properties come first in the list, followed by the factory-level ones.
            AddTemplateProperties(factory, properties);
            AddFactoryProperties(factory, properties);
        }

        protected virtual void AddFactoryProperties(SceneNodeFactory<Vector3> factory, List<IProperty> properties)
        {
            // The on-surface factory is excluded even when it is also a GridNodeFactory;
            // subclasses override this method to offer other factory properties.
            if ((factory is GridNodeFactory) && (!(factory is GridNodeOnSurfaceFactory)))
                properties.Add(ConfigurationProperty.Instance);
        }

        protected virtual void AddTemplateProperties(SceneNodeFactory<Vector3> factory, List<IProperty> properties)
        {
            var templateProperties = _templatePropertyProvider.PropertiesOf(factory.Template);

            // Each template property is wrapped as a sub-property of the factory's
            // TemplateProperty, so it is listed on the factory rather than on the template object.
            LorsaRa.Common.Collections.Helper.Add(properties, from p in templateProperties
                                  select SceneNodeFactory<Vector3>.TemplateProperty.SubProperty(p, null));
        }

        public class ConfigurationProperty : Property
        {
            /// <summary>
            /// Twelve width/depth direction pairs, each built from two different axes, so width and
            /// depth are never parallel.
            /// </summary>
            public static ConfigurationProperty Instance = new ConfigurationProperty(new[]
            {
                Tuple.Create(Vector3.E1, Vector3.E3Negated),
                Tuple.Create(Vector3.E1, Vector3.E2),
                Tuple.Create(Vector3.E1, Vector3.E3),
                Tuple.Create(Vector3.E1, Vector3.E2Negated),
                Tuple.Create(Vector3.E3Negated, Vector3.E2),
                Tuple.Create(Vector3.E3Negated, Vector3.E2Negated),
                Tuple.Create(Vector3.E1Negated, Vector3.E3Negated),
                Tuple.Create(Vector3.E1Negated, Vector3.E2),
                Tuple.Create(Vector3.E1Negated, Vector3.E3),
                Tuple.Create(Vector3.E1Negated, Vector3.E2Negated),
                Tuple.Create(Vector3.E3, Vector3.E2),
                Tuple.Create(Vector3.E3, Vector3.E2Negated)});

            /// <summary>
            /// Opening set: width stays on ±E1 and depth on ±E2, giving four combinations.
            /// </summary>
            public static ConfigurationProperty OpeningInstance = new ConfigurationProperty(new[]
            {
                Tuple.Create(Vector3.E1, Vector3.E2),
                Tuple.Create(Vector3.E1, Vector3.E2Negated),
                Tuple.Create(Vector3.E1Negated, Vector3.E2),
                Tuple.Create(Vector3.E1Negated, Vector3.E2Negated)});

            /// <summary>
            /// Registered as "Configuration" on GridNodeFactory; the displayed name and group are
            /// resource keys.
            /// </summary>
            public ConfigurationProperty(Tuple<Vector3, Vector3>[] options)
                : base("Configuration", null, typeof(GridNodeFactory), new MetadataCollection())
            {
                LorsaRa.Common.Metadata.Name.SetValue(Metadata, new ResourceValue<string>("Orientation"));
                LorsaRa.Common.Metadata.Group.SetValue(Metadata, new ResourceValue<string>("Group_GridNodeFactoryProperties"));
                Options = options;
            }

            public Tuple<Vector3, Vector3>[] Options { get; }

            public static string FormatName(Tuple<Vector3, Vector3> vectors)
            {
                // Example: (E1, E3Negated) gives " X" + " / " + " Y", that is " X /  Y".
                return FormatName(vectors.Item1) + " / " + FormatName(vectors.Item2);
            }

            protected override object GetDefaultValue(object owner)
            {
                return null;
            }

            protected override bool GetIsReadOnly(object owner)
            {
                return false;
            }

            protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
            {
                var factory = owner as GridNodeFactory;

                // An owner that is not a GridNodeFactory either throws or reports no value, as
                // throwExceptionIfNotFound requests.
                if (factory == null)
                {
                    if (throwExceptionIfNotFound)
                        throw new InvalidOperationException("Invalid owner.");

                    value = null;
                    return false;
                }

                // Item1 is the width direction and Item2 the depth direction, the same order that
                // SetValue assigns and that Options uses.
                value = Tuple.Create(factory.WidthDirection, factory.DepthDirection);
                return true;
            }

            protected override Type GetValueType(object owner)
            {
                return typeof(Tuple<Vector3, Vector3>);
            }

            protected override void SetValue(object owner, object value)
            {
                var factory = owner as GridNodeFactory;
                var directions = value as Tuple<Vector3, Vector3>;

                // Both directions change inside one transaction on the current action stack, named
                // with the "Orientation" text, so they are recorded together rather than as two
                // separate changes.
                using (BuildingDesignInitialization.BeginTransactionOnCurrentActionStack(ResourceValue<string>.GetValue("Orientation")))
                {
                    factory.WidthDirection = directions.Item1;
                    factory.DepthDirection = directions.Item2;
                }
            }

            /// <summary>
            /// E2 is labelled Z and negated E3 is labelled Y; positive directions get a leading
            /// space, and any vector other than the six unit axes gives an empty label.
            /// </summary>
            private static string FormatName(Vector3 vector)
            {
                if (vector == Vector3.E1)
                    return " X";

                if (vector == Vector3.E1Negated)
                    return "-X";

                if (vector == Vector3.E2)
                    return " Z";

                if (vector == Vector3.E2Negated)
                    return "-Z";

                if (vector == Vector3.E3Negated)
                    return " Y";

                if (vector == Vector3.E3)
                    return "-Y";

                return string.Empty;
            }
        }
    }
}
