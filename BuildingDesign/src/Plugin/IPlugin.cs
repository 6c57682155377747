/*
 * Defines the State enumeration and IPlugin, which extends the plugin description with an enabled
 * flag. An IPlugin carries registration data (certification key, state, date of last use,
 * remaining trial days). It supplies core commands, document importers, required room property
 * groups, a data path, methods and computation methods. It also has hooks for initialization,
 * loading, unloading, purchase, updating, project activation and deactivation, report setup,
 * service registration and toolbar commands.
 */
using BuildingDesign.Bugs;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Computations;
using LorsaRa.Common.Documents;
using System;
using System.Collections.Generic;
using System.IO;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using System.Threading.Tasks;
using BuildingDesign.Project;
using BuildingDesign.Computations;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Plugin
{
    /// <summary>
    /// Licensing state of a plugin. A plugin declares its release (Enabled: free to everyone,
    /// Beta: free while tested, Released and Comercial: sold, used once registered).
    /// </summary>
    public enum State
    {
        Available, 
        Installed, 
        Purchased,
        Registered,
        Enabled,
        Beta,
        Released,
        Comercial
    }

    public interface IPlugin: IPluginDescription, IEnableable
    {
        string CertificationKey { get; set; }

        State State { get; }
        DateTime DateOfLastUse { get; }
        int RemainingTrialDays { get; }

        Dictionary<string, List<IndexedCommandsNames>> CoreCommands { get; }
        /// <summary>
        /// Each DocumentType maps to a function that reads a Stream into an IDocument.
        /// </summary>
        Dictionary<DocumentType, Func<Stream, IDocument>> ImportDocumentTypes { get; }
        IEnumerable<string> RequiredRoomAditionalPropertyGroups { get; }
        string DataPath { get; }
        Method[] Methods { get; }

        /// <summary>
        /// Computation methods which this plugin provides.
        /// </summary>
        IComputationMethod[] ComputationMethods { get; }

        void Initialize(); 
        void OnLoaded(PluginHost host);
        void OnUnLoaded(PluginHost host);

        void OnPurchased();
        Task SetupReportItems(ProjectViewModel project);
        /// <summary>
        /// Adds to the supplied list, instead of returning one, the methods the given project uses.
        /// </summary>
        void GetUsedMethods(Project.Project project, IList<Method> methods);
        void OnUpdating(PluginVersion version);

        PluginInfo GetBugReportInfo();

        void ClearRegistration();
        void RecheckRegistration();
        void OnActivated(ProjectViewModel projectViewModel);
        void OnDeactivated(ProjectViewModel projectViewModel, BuildingDesign.Project.Project project);

        /// <summary>
        /// Decides from the currently selected nodes whether a manipulator may run.
        /// </summary>
        bool CanExecuteManipulator(IList<ISceneNode<Vector3>> selectedNodes);

        /// <summary>
        /// Takes a ServiceCollection that the plugin can add its services to.
        /// </summary>
        void InitServices(ServiceCollection serviceCollection);
        /// <summary>
        /// Fills the passed dictionary of toolbar command lists keyed by string.
        /// </summary>
        void FillPluginCommands(Dictionary<string, List<ToolBarCommands>> pluginCommands, ProjectViewModel projectViewModel);
    }
}
