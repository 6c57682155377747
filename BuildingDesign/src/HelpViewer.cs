/*
 * Builds a WPF control that shows help from plugins. On initialization it collects every plugin
 * with at least one help item, either from the given project's active plugins or, when the project
 * is null, from all loaded plugins. It publishes that list through the Items dependency property,
 * and pressing Escape closes the popup that contains it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using LorsaRa.Common;
using LorsaRa.UI.WPF;

namespace BuildingDesign
{
    public class HelpViewer : Control
    {
        /// <summary>
        /// The default value is null, so Items reads null until initialization assigns the
        /// collected list.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(IList<Plugin.PluginBase>), typeof(HelpViewer),
                                                 new PropertyMetadata(null));
        private Project.Project _project;

        static HelpViewer()
        {
            // Makes WPF look up the default style keyed by the HelpViewer type, so the control's
            // look comes from a theme style keyed to it.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HelpViewer), new FrameworkPropertyMetadata(typeof(HelpViewer)));
        }

        public HelpViewer(Project.Project project)
        {
            _project = project;
        }

        public IList<Plugin.PluginBase> Items
        {
            get { return (IList<Plugin.PluginBase>)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape closes the enclosing popup; with no Popup parent,
            // nothing happens.
            if (e.Key == Key.Escape)
            {
                var popup = this.FindParent<Popup>();
                if (popup != null)
                    popup.IsOpen = false;
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            List<Plugin.PluginBase> helpItems = new List<Plugin.PluginBase>();
            // Plugins whose HelpItems count is zero are skipped in both branches.
            if (_project == null)
            {
                foreach(var p in BuildingDesignInitialization.Instance.PluginHost.LoadedPlugins.OfType<Plugin.PluginBase>())
                {
                    if(p.HelpItems.Count > 0)
                    {
                        helpItems.Add(p);
                    }
                }
            }
            else
            {
                foreach(var p in Project.Helper.ActivePlugins(_project).OfType<Plugin.PluginBase>())
                {
                    if (p.HelpItems.Count > 0)
                    {
                        helpItems.Add(p);
                    }
                }
            }
            // A fresh list is set in one assignment, so the property changes once per
            // initialization.
            Items = helpItems;
        }
    }
}
