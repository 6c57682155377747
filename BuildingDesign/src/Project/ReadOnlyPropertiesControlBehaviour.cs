/*
 * Keeps the PropertyControl elements inside a PropertiesControl disabled while IsReadOnly is true,
 * and enables them all when it is false. In read-only mode the control whose property is named
 * ComputationMode is left untouched. After attaching, it checks on every layout pass until an
 * ItemsControl child exists. It then stops listening to layout, follows that ItemsControl's
 * container generator and applies the state at once. Each later completed container generation,
 * and each change of IsReadOnly, reapplies the state, so rows created after attach get it too.
 */
using LorsaRa.UI.WPF;
using Microsoft.Xaml.Behaviors;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BuildingDesign;
using LorsaRa.UI.WPF.PropertyDefinitions;

namespace BuildingDesign.Project
{
    public class ReadOnlyPropertiesControlBehaviour : Behavior<PropertiesControl>
    {
        /// <summary>
        /// Defaults to false, so a freshly attached behaviour leaves every property editable until
        /// IsReadOnly is set.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            "IsReadOnly", typeof(bool), typeof(ReadOnlyPropertiesControlBehaviour), new PropertyMetadata(false, OnIsReadOnlyChanged));

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.LayoutUpdated += OnLayoutUpdated;
        }

        private void OnLayoutUpdated(object? sender, EventArgs e)
        {
            ItemsControl? itemsControl = LorsaRa.UI.WPF.Helper.FindChild<ItemsControl>(AssociatedObject);
            if (itemsControl == null)
                return;

            // Unsubscribing here makes the generator hookup happen only once; before the
            // ItemsControl exists the handler just returns and waits for the next layout pass.
            AssociatedObject.LayoutUpdated -= OnLayoutUpdated;
            itemsControl.ItemContainerGenerator.StatusChanged += ItemContainerGeneratorStatusChanged;

            SetIsEnabledToPropertyControls();
        }

        private void ItemContainerGeneratorStatusChanged(object? sender, EventArgs e)
        {
            ItemContainerGenerator? containerGenerator = sender as ItemContainerGenerator;
            // Only the ContainersGenerated status triggers a reapply; every other generator status
            // is ignored.
            if (containerGenerator?.Status == GeneratorStatus.ContainersGenerated)
            {
                //The changes have been applied on the UI yet(the containers are generated,but the properties are not arranged/rendered) .
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetIsEnabledToPropertyControls();
                }));
            }
        }

        private void SetIsEnabledToPropertyControls()
        {
            bool isReadOnly = IsReadOnly;
            //Enable and disable properties that do not support re-running the calculation in ReadOnly mode.
            var propertyControls = LorsaRa.UI.WPF.Helper.AllChildrenWithLeafFilter(AssociatedObject, (c) => c is PropertyControl, false).OfType<PropertyControl>();
            foreach (PropertyControl propertyControl in propertyControls)
            {
                if (isReadOnly)
                {
                    // In read-only mode this control is skipped rather than enabled, so it keeps
                    // whatever IsEnabled value it had; outside read-only mode it is enabled like
                    // the rest.
                    if(propertyControl.Property?.Name == "ComputationMode")
                        continue;
                }
                propertyControl.IsEnabled = !isReadOnly;
            }
        }

        /// <summary>
        /// Static because it is the dependency property's change callback; it forwards every
        /// IsReadOnly change to the instance that owns the value.
        /// </summary>
        private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ReadOnlyPropertiesControlBehaviour? pc = d as ReadOnlyPropertiesControlBehaviour;
            pc?.SetIsEnabledToPropertyControls();
        }

    }
}
