/*
 * Gives each plugin command delegate the ProjectViewModel captured at construction and passes the
 * resulting closures to the RelayCommand base classes. The generic type adapts delegates that also
 * take a T parameter, and the non-generic type adapts delegates that take only the view model.
 * Each type has one overload for synchronous delegates and one for Task-returning delegates.
 */
using System;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using BuildingDesign.Project;

namespace BuildingDesign.Plugin
{
    public class PluginCommand<T> : RelayCommand<T>
    {
        /// <summary>
        /// A null canExecute is passed on as a null predicate rather than wrapped, so the base
        /// class gets no availability check at all; a non-null one is called with the same captured
        /// view model on every check.
        /// </summary>
        public PluginCommand(ProjectViewModel projectViewModel, Action<ProjectViewModel, T> execute, Func<ProjectViewModel, T, bool> canExecute, string name, string text, string description = null)
            : base(param => execute(projectViewModel, param), canExecute == null ? (Predicate<T>)null : param => canExecute(projectViewModel, param),
                 text, name, description)
        {

        }
        public PluginCommand(ProjectViewModel projectViewModel, Func<ProjectViewModel, T, Task> execute, Func<ProjectViewModel, T, bool> canExecute, string name, string text, string description = null)
            : base(param => execute(projectViewModel, param), canExecute == null ? (Predicate<T>)null : param => canExecute(projectViewModel, param),
                 text, name, description)
        {

        }
    }
    public class PluginCommand : RelayCommand
    {
        public PluginCommand(ProjectViewModel projectViewModel, Action<ProjectViewModel> execute, Func<ProjectViewModel, bool> canExecute, string name, string text, string description = null)
            : base(() => execute(projectViewModel), canExecute == null ? (Func<bool>)null : () => canExecute(projectViewModel),
                 text, name, description)
        {

        }
        public PluginCommand(ProjectViewModel projectViewModel, Func<ProjectViewModel, Task> execute, Func<ProjectViewModel, bool> canExecute, string name, string text, string description = null)
            : base(() => execute(projectViewModel), canExecute == null ? (Func<bool>)null : () => canExecute(projectViewModel),
                 text, name, description)
        {

        }
    }
}
