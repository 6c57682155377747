/*
 * WPF progress bar that resolves the ProjectViewModel matching its Project. Setting Project
 * triggers OnProjectChanged, which asks the application-wide projects view model for that
 * project's view model and stores it in ProjectViewModel. A null Project clears it.
 * ProjectViewModel has no callback of its own, so only this path or a direct assignment changes
 * it.
 */
namespace BuildingDesign.Project {
    using LorsaRa.Common;
    using LorsaRa.Data.Project;
    using System.Windows;
    using System.Windows.Controls;

    public class ComputationProgressBar : ProgressBar {

        public static readonly DependencyProperty ProjectProperty =
            DependencyProperty.Register(nameof(Project), typeof(Project), typeof(ComputationProgressBar), new PropertyMetadata(null, OnProjectChanged));

        public static readonly DependencyProperty ProjectViewModelProperty =
            DependencyProperty.Register(nameof(ProjectViewModel), typeof(ProjectViewModel), typeof(ComputationProgressBar), new PropertyMetadata(null));

        public Project Project {
            get {
                return (Project)GetValue(ProjectProperty);
            }
            set {
                SetValue(ProjectProperty, value);
            }
        }

        public ProjectViewModel ProjectViewModel {
            get {
                return (ProjectViewModel)GetValue(ProjectViewModelProperty);
            }
            set {
                SetValue(ProjectViewModelProperty, value);
            }
        }

        private static void OnProjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var control = d as ComputationProgressBar;
            control.UpdateProjectViewModel();
        }

        private void UpdateProjectViewModel() {
            if (Project != null) {
                // The as-cast leaves ProjectViewModel null when the lookup returns a view model of
                // another type.
                ProjectViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetProjectViewModel(Project) as ProjectViewModel;
            } else {
                ProjectViewModel = null;
            }
        }
    }
}
