using System;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.PropertyDefinitions;
using static LorsaRa.Common.Metadata;

namespace BuildingDesign.Room
{
    /// <summary>
    /// Registers inheritable room properties for maintenance and provides typed get and set
    /// extensions.
    /// </summary>
    public static class Helper
    {
        #region IsMaintenanceCalculatedProperty

        /// <summary>
        /// Instance of <see cref="DynamicProperty"/> that represents room property and holds <see cref="Boolean"/> value.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property is read-write, inheritable and has default value <c>true</c>.
        /// </para>
        /// </remarks>
        public static readonly DynamicProperty IsMaintenanceCalculatedProperty = DynamicProperty.Register("IsMaintenanceCalculated",
                                             true, true);

        /// <summary>
        /// Gets value of room property <see cref="IsMaintenanceCalculatedProperty"/>.
        /// </summary>
        /// <param name="room">Room with property value to get.</param>
        /// <returns>
        /// If room defines property <see cref="IsMaintenanceCalculatedProperty"/> its returned. The value can be inherited.
        /// Otherwise default property value is returned.
        /// </returns>
        public static Boolean IsMaintenanceCalculated(this ISceneNode<Vector3> room)
        {
          // Falls back to inherited or default true when the room sets no value.
          return room.Value<Boolean>(Helper.IsMaintenanceCalculatedProperty);
        }

        /// <summary>
        /// Sets specified value to room property <see cref="IsMaintenanceCalculatedProperty"/>
        /// </summary>
        /// <param name="room">Room to which the specified value should be set.</param>
        /// <param name="value">Value to be set.</param>
        public static void SetIsMaintenanceCalculated(this ISceneNode<Vector3> room, Boolean value)
        {
          room.SetValue(Helper.IsMaintenanceCalculatedProperty, value);
        }

        #endregion IsMaintenanceCalculatedProperty

        #region MaintenanceIntervalProperty

        /// <summary>
        /// Instance of <see cref="DynamicProperty"/> that represents room property and holds <see cref="Double"/> value.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property is read-write, inheritable and has default value <c>0</c>.
        /// </para>
        /// </remarks>
        public static readonly DynamicProperty MaintenanceIntervalProperty = DynamicProperty.Register("MaintenanceInterval",
                                             typeof(SceneNode<Vector3>), default(Double), true);

        /// <summary>
        /// Gets value of room property <see cref="MaintenanceIntervalProperty"/>.
        /// </summary>
        /// <param name="room">Room with property value to get.</param>
        /// <returns>
        /// If room defines property <see cref="MaintenanceIntervalProperty"/> its returned. The value can be inherited.
        /// Otherwise default property value is returned.
        /// </returns>
        public static Double MaintenanceInterval(this ISceneNode<Vector3> room)
        {
          return room.Value<Double>(Helper.MaintenanceIntervalProperty);
        }

        /// <summary>
        /// Sets specified value to room property <see cref="MaintenanceIntervalProperty"/>.
        /// </summary>
        /// <param name="room">Room to which the specified value should be set.</param>
        /// <param name="value">Value to be set.</param>
        public static void SetMaintenanceInterval(this ISceneNode<Vector3> room, Double value)
        {
          // Setting here does not run the editor validation rule, so zero or negative values can
          // be stored.
          room.SetValue(Helper.MaintenanceIntervalProperty, value);
        }
        #endregion MaintenanceIntervalProperty

        #region CleannessProperty

        /// <summary>
        /// Instance of <see cref="DynamicProperty"/> that represents room property and holds <see cref="Cleanness"/> value.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This property is read-write, inheritable and has default value <see cref="Cleanness.VeryClean"/>.
        /// </para>
        /// </remarks>
        public static readonly DynamicProperty CleannessProperty = DynamicProperty.Register("Cleanness",
                                             typeof(SceneNode<Vector3>), BuildingDesign.Room.Cleanness.VeryClean, true);

        /// <summary>
        /// Gets value of room property <see cref="CleannessProperty"/>.
        /// </summary>
        /// <param name="room">Room with property value to get.</param>
        /// <returns>
        /// If room defines property <see cref="CleannessProperty"/> its returned. The value can be inherited.
        /// Otherwise default property value is returned.
        /// </returns>
        public static Cleanness Cleanness(this ISceneNode<Vector3> room)
        {
          return room.Value<Cleanness>(Helper.CleannessProperty);
        }

        /// <summary>
        /// Sets specified value to room property <see cref="CleannessProperty"/>.
        /// </summary>
        /// <param name="room">Room to which the specified value should be set.</param>
        /// <param name="value">Value to be set.</param>
        public static void SetCleanness(this ISceneNode<Vector3> room, Cleanness value)
        {
          room.SetValue(Helper.CleannessProperty, value);
        }
        #endregion CleannessProperty

        /// <summary>
        /// Static constructor.
        /// </summary>
        static Helper()
        {

#region IsMaintenanceCalculatedProperty

          // One group resource is shared so all three properties appear together under
          // Maintenance.
          ResourceValue<String> isMaintenanceCalculatedGroup = new ResourceValue<String>("Group_Maintenance");

          {
            var metadata = Helper.IsMaintenanceCalculatedProperty.Metadata;
            Name.SetValue(metadata, new ResourceValue<String>("IsMaintenanceCalculated"));
            Group.SetValue(metadata, isMaintenanceCalculatedGroup);

            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[metadata] = true;
    }

#endregion IsMaintenanceCalculatedProperty

#region CleannessProperty

          {
            var metadata = Helper.CleannessProperty.Metadata;
            Name.SetValue(metadata, new ResourceValue<String>("Cleanness"));
            Group.SetValue(metadata, isMaintenanceCalculatedGroup);

            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[metadata] = true;
          }

#endregion CleannessProperty

#region MaintenanceIntervalProperty

          {
            var metadata = Helper.MaintenanceIntervalProperty.Metadata;
            Name.SetValue(metadata, new ResourceValue<String>("MaintenanceInterval"));
            Group.SetValue(metadata, isMaintenanceCalculatedGroup);
            // Interval values are in months.
            LorsaRa.Common.Metadata.Quality[metadata] = Units.Month;
            // The editor accepts only values above zero.
            LorsaRa.Common.WPF.Metadata.ValidationRule[metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;

            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[metadata] = true;
    }

    #endregion MaintenanceIntervalProperty

  }
  }
}
