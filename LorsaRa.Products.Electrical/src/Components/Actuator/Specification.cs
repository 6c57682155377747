/*
 * Defines the actuator specification, which has one shaft port and three technical properties:
 * return spring, control mode and maximum valve area. The static constructor registers each
 * property once with a default, a display name, the technical group and needsLayout. The area
 * property also gets a square-metre quality. Static readers take any Product and return its value
 * for these properties. PortContexts yields only the shaft context, and SetupPorts configures
 * ports[0] from the actuator Data's ShaftPortData, so the port list and the Data type have to stay
 * in step.
 */
namespace LorsaRa.Products.Electrical.Components.Actuator
{
    using Common;
    using Common.Collections;
    using Common.Connections;
    using System;
    using System.Collections.Generic;
    using Products.Specifications;
    using Resources = Electrical.Properties.Resources;

    public abstract class Specification : Products.Electrical.Components.Specification
    {
        #region Contexts

        /// <summary>
        /// Identifies the shaft port by a fixed GUID together with a localized name resource. It is
        /// the only context that PortContexts yields.
        /// </summary>
        public static readonly MultiCultureContext<Guid> ShaftPortContext;

        #endregion //Contexts

        #region Properties

        public static readonly DynamicProperty HasReturnSpringProperty;
        public static readonly DynamicProperty ControlModeProperty;
        public static readonly DynamicProperty MaxValveAreaProperty;

        #endregion //Properties

        #region Constructor

        static Specification()
        {
            ShaftPortContext = new MultiCultureContext<Guid>(new Guid("{AFA7EB4B-4DD0-43F0-A079-C9A2D7CFAF5A}"), new ResourceValue<string>(nameof(Resources.ShaftPort_Name)));
            // The default is false. The two lines that follow give it its display name and put it
            // in the technical group.
            HasReturnSpringProperty = DynamicProperty.Register<bool>(nameof(HasReturnSpring), false, needsLayout: true);
            Common.Metadata.Name.SetValue(HasReturnSpringProperty.Metadata, new ResourceValue<string>(nameof(Resources.HasReturnSpring)));
            Common.Metadata.Group[HasReturnSpringProperty.Metadata] = ResourceValue<string>.GetValue("Group_Technical");
            // Defaults to OpenClose, which is value 0 of the nested enum.
            ControlModeProperty = DynamicProperty.Register<ControlMode>(nameof(ControlMode), ControlMode.OpenClose, needsLayout: true);
            Common.Metadata.Name.SetValue(ControlModeProperty.Metadata, new ResourceValue<string>(nameof(Resources.ActuatorControlMode)));
            Common.Metadata.Group[ControlModeProperty.Metadata] = ResourceValue<string>.GetValue("Group_Technical");
            // Defaults to 0. The quality set below marks the value as square metres.
            MaxValveAreaProperty = DynamicProperty.Register<double>(nameof(MaxValveArea), 0, needsLayout: true);
            Common.Metadata.Name.SetValue(MaxValveAreaProperty.Metadata, new ResourceValue<string>(nameof(Resources.ActuatorMaxValveArea)));
            Common.Metadata.Group[MaxValveAreaProperty.Metadata] = ResourceValue<string>.GetValue("Group_Technical");
            Common.Metadata.Quality[MaxValveAreaProperty.Metadata] = Common.Qualities.SI.Derived.SquareMeter;
        }

        #endregion //Constructor

        #region Static

        /// <summary>
        /// These static readers fetch values from the given product through the registered property
        /// keys, so callers need no Specification instance.
        /// </summary>
        public static bool HasReturnSpring(Product product) => product.Value<bool>(HasReturnSpringProperty);

        public static ControlMode GetControlMode(Product product) => product.Value<ControlMode>(ControlModeProperty);

        public static double MaxValveArea(Product product) => product.Value<double>(MaxValveAreaProperty);

        #endregion //Static

        #region Properties

        public override string Name => ResourceValue<string>.GetValue(nameof(Resources.Actuator));

        /// <summary>
        /// Narrows the inherited Data to the actuator Data. The getter yields null when the stored
        /// data is some other type.
        /// </summary>
        public new Data Data
        {
            get => base.Data as Data;
            set => base.Data = value;
        }

        protected override IEnumerable<MultiCultureContext<Guid>> PortContexts
        {
            get
            {
                // Only one context is yielded, which matches SetupPorts touching only ports[0].
                yield return ShaftPortContext;
            }
        }

        #endregion //Properties

        #region Methods

        protected override void SetupPorts(IConnectionPort[] ports, bool ownerPorts)
        {
            // When Data is null the ports are left unconfigured. The ownerPorts flag is not
            // consulted.
            if (Data != null)
                ports[0].SetupPort(Data.ShaftPortData);
        }

        #endregion //Methods

        #region Nested Types

        public enum ControlMode
        {
            OpenClose = 0,
            Continuous = 1
        }

        #endregion //Nested Types
    }
}
