/*
 * Defines a beta-state plugin that supplies identity data (Id, color, resource-backed name,
 * descriptions and group) and otherwise contributes no methods, computations, templates, commands
 * or tutorials. Its availability is tied to another plugin whose Id is "Velnora": that Id is its
 * one listed prerequisite, and IsEnabled reads that plugin's state from the host on every access.
 * On updating, it clears its cached images.
 */
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.MVVM;
using BuildingDesign.Computations;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Tutorials;
using BuildingDesign.VelnoraDB.Properties;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BuildingDesign.VelnoraDB
{
    public class VelnoraDB : PluginBase
    {
        public VelnoraDB() : base(State.Beta)
        {
        }

        public override IColor Color => new ColorSRGB(252, 121, 107);

        public override string Id => "VelnoraDB";

        public override string Name => Resources.VelnoraDB_Name;

        public override string Description => Resources.VelnoraDB_Description;

        public override string ShortDescription => Resources.VelnoraDB_ShortDescription;

        /// <summary>
        /// Yields the same "Velnora" Id that IsEnabled looks up, so the declared dependency and the
        /// run-time enabled check refer to one plugin.
        /// </summary>
        public override IEnumerable<string> Prerequisities
        {
            get
            {
                yield return "Velnora";
            }
        }

        public override bool IsEnabled
        {
            get
            {
                // The plugin's own enabled state is checked first; the "Velnora" lookup only narrows
                // it, never turns it on.
                if (!base.IsEnabled) { return false; }
                // Looked up on every read, so enabling or disabling "Velnora" at run time takes
                // effect at once. A host with no loaded plugin of that Id leaves this plugin
                // disabled.
                IPlugin i = BuildingDesignInitialization.Instance.PluginHost.LoadedPlugins.FirstOrDefault(p => p.Id == "Velnora");
                return i is not null && i.IsEnabled;
            }
        }

        public override string InfoPath => "http://plugins.example/content/velnora-70";

        public override string Group => BuildingDesign.Properties.Resources.LightingPluginGroup;

        /// <summary>
        /// Adds no report items and completes at once, so callers awaiting it never block.
        /// </summary>
        public override Task SetupReportItems(ProjectViewModel projectViewModel)
        {
            return Task.CompletedTask;
        }

        public override void GetUsedMethods(Project.Project project, IList<Method> methods)
        {
        }

        /// <summary>
        /// Hands this plugin and the incoming version to the shared helper so cached images are
        /// removed before the update proceeds.
        /// </summary>
        public override void OnUpdating(PluginVersion version)
        {
            Helper.DeleteCachedImages(this, version, true);
        }

        public override void AddTutorials(IList<Tutorial> tutorials)
        {
        }

        public override void FillPluginCommands(Dictionary<string, List<ToolBarCommands>> pluginCommands, ProjectViewModel projectViewModel)
        {
        }

        protected override void InitTemplates()
        {
        }

        /// <summary>
        /// Returns an empty array rather than null, so callers can enumerate the result without a
        /// null check; the same holds for InitComputationMethods.
        /// </summary>
        protected override Method[] InitMethods()
        {
            return new Method[0];
        }

        protected override IComputationMethod[] InitComputationMethods()
        {
            return new IComputationMethod[0];
        }

        /// <summary>
        /// This and the overrides below are left empty, so the base class's lifecycle calls do
        /// nothing extra for this plugin.
        /// </summary>
        protected override void DoOnLoaded()
        {
        }

        protected override void DoOnUnLoaded()
        {
        }

        protected override void InitProperties()
        {
        }

        protected override void InitPropertiesComparer()
        {
        }

        protected override void CallStaticConstructors()
        {
        }

        protected override void InitApplicationSettings()
        {
        }

        protected override void FillCoreCommands()
        {
        }

        protected override void InitNavigationService(INavigationService navigationService)
        {
        }

        protected override void InitIcons()
        {
        }
    }
}
