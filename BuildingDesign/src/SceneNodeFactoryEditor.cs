/*
 * Hosts the editor for an interactive scene node factory and forwards keyboard commands to it.
 * Assigning Factory subscribes to its property changes and those of its edited node, rebuilds the
 * Vector3 editor templates, shows the control and decides whether a mode selector appears;
 * clearing it collapses the control. Enter, Shift+Enter, Ctrl+Z and the shared cancel command map
 * to the factory's enter, finish, back and cancel calls. The _factoryCalled flag keeps an Enter
 * already handled by a command from being repeated on key-up. Key presses are also passed to the
 * current project's scene editor.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LorsaRa.Common;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;

using BuildingDesign.Project;

namespace BuildingDesign
{
	public class SceneNodeFactoryEditor : Control
	{
		public static readonly DependencyProperty FactoryProperty = DependencyProperty.Register(nameof(Factory), typeof(ObservableWithStateMachine<Vector3>), typeof(SceneNodeFactoryEditor), new PropertyMetadata(OnFactoryChanged));
		public static readonly DependencyProperty ShowFactoryModeSelectorProperty = DependencyProperty.Register(nameof(ShowFactoryModeSelector), typeof(bool), typeof(SceneNodeFactoryEditor), new PropertyMetadata(false));

		public static RoutedUICommandEx UndoCommand = new RoutedUICommandEx(LorsaRa.UI.WPF.Properties.Resources.Undo, null, "Undo", typeof(SceneNodeFactoryEditor), new InputGestureCollection() { new KeyGesture(Key.Z, ModifierKeys.Control) });
		public static RoutedUICommandEx ConfirmPointCommand = new RoutedUICommandEx(LorsaRa.UI.WPF.Properties.Resources.Confirm, null, "ConfirmPoint", typeof(SceneNodeFactoryEditor), new KeyGesture(Key.Enter));
		public static RoutedUICommandEx FinishCommand = new RoutedUICommandEx(LorsaRa.UI.WPF.Properties.Resources.Finish, null, "Finish", typeof(SceneNodeFactoryEditor), new KeyGesture(Key.Enter, ModifierKeys.Shift));

		/// <summary>
		/// Set when the Enter or Shift+Enter command has already been handled, so the following
		/// Enter key-up does not call OnEnter.
		/// </summary>
		private bool _factoryCalled;

		static SceneNodeFactoryEditor()
		{
			// Makes the control pick up the default style keyed by its own type, which supplies
			// its template.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SceneNodeFactoryEditor), new FrameworkPropertyMetadata(typeof(SceneNodeFactoryEditor)));
		}

		public SceneNodeFactoryEditor()
		{
			// Nastavim pokial zbiram informacie o DataTemplatesSelectoroch
			ContextualDataTemplateSelector.SetScope(this, this);

			PreviewKeyDown += OnSceneNodeFactoryEditorPreviewKeyDown;
			KeyDown += OnSceneNodeFactoryEditorKeyDown;
			KeyUp += OnSceneNodeFactoryEditorKeyUp;

			CommandBindings.Add(new CommandBinding(ConfirmPointCommand, OnConfirm, OnCanConfirm));
			CommandBindings.Add(new CommandBinding(FinishCommand, OnFinish, OnCanFinish));
			CommandBindings.Add(new CommandBinding(CommandHelper.CancelCommand, OnCancel, OnCanCancel));
			CommandBindings.Add(new CommandBinding(UndoCommand, OnBack, OnCanBack));

			Visibility = Visibility.Collapsed;
		}

		public ObservableWithStateMachine<Vector3> Factory
		{
			get => (ObservableWithStateMachine<Vector3>)GetValue(FactoryProperty);
			set => SetValue(FactoryProperty, value);
		}

		public bool ShowFactoryModeSelector
		{
			get => (bool)GetValue(ShowFactoryModeSelectorProperty);
			set => SetValue(ShowFactoryModeSelectorProperty, value);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Templates are rebuilt whenever a template is applied and whenever a new factory is
			// set.
			UpdateVector3Templates();
		}

		private ProjectViewModel ProjectViewModel
		{
			get { return AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel; }
		}

		private void UpdateVector3Templates()
		{
			var pvm = ProjectViewModel;
			if (pvm == null)
			{
				return;
			}

			// Templates cached for this control by every selector scope are dropped before the
			// resources change, so the selectors look them up again.
			foreach (var scope in ContextualDataTemplateSelector.Instances)
			{
				scope.RemoveFoundTemplates(this);
			}

            Resources.Clear();

			DataTemplate dataTemplate = null;
			// A drawing window gets the XZ editor template, any other window the general Vector3
			// editor. The chosen template is registered both as the Vector3 data template and for
			// ValueControl's editor context.
			if (pvm.IsDrawingWindow)
			{
				dataTemplate = AppInitialization<BuildingDesignInitialization>.Instance.Vector3XZEditorTemplate;
			}
			else
			{
				dataTemplate = AppInitialization<BuildingDesignInitialization>.Instance.Vector3EditorTemplate;
			}

			Resources.Add(typeof(Vector3), dataTemplate);
			Resources.Add(dataTemplate, ValueControl.AssigningEditorContext, typeof(Vector3));
		}

		private void OnSceneNodeFactoryEditorPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Each new Enter press starts with the flag cleared, before the key gestures run the
			// confirm or finish command.
			if ((Factory != null) && (e.Key == Key.Enter))
			{
				_factoryCalled = false;
			}
		}

		private void OnSceneNodeFactoryEditorKeyDown(object sender, KeyEventArgs e)
		{
			// Key downs and key ups are forwarded to the current project's scene editor when one
			// exists.
			var sceneViewerHost = this.ProjectViewModel?.SceneEditor;
			sceneViewerHost?.OnSceneViewerKeyDown(e.Key);
		}

		private void OnSceneNodeFactoryEditorKeyUp(object sender, KeyEventArgs e)
		{
			var sceneViewerHost = this.ProjectViewModel?.SceneEditor;
			sceneViewerHost?.OnSceneViewerKeyUp(e.Key);

			// Only Enter matters from here on. If no command handled this press, key-up calls
			// OnEnter itself; otherwise the flag is just cleared. For example, pressing Enter
			// while the confirm command runs calls OnEnter once, from OnConfirm, and not again on
			// release.
			if ((Factory == null) || (e.Key != Key.Enter))
			{
				return;
			}

			// Iba musi byt stlacene povodne
			if (!_factoryCalled)
			{
				Factory.OnEnter();
			}
			else
			{
				_factoryCalled = false;
			}
		}

		private void OnCanBack(object sender, CanExecuteRoutedEventArgs e)
		{
			if (Factory == null)
			{
				e.CanExecute = false;
				return;
			}

			// Undo is available only when a factory is set and that factory reports that it can
			// step back.
			e.CanExecute = Factory.OnCanBack();
		}

		private void OnBack(object sender, ExecutedRoutedEventArgs e)
		{
			if (Factory != null)
			{
				Factory.OnBack();
			}
		}

		private void OnCanCancel(object sender, CanExecuteRoutedEventArgs e)
		{
			if (Factory == null)
			{
				e.CanExecute = false;
				return;
			}

			e.CanExecute = true;
		}

		private void OnCancel(object sender, ExecutedRoutedEventArgs e)
		{
			if (Factory != null)
			{
				Factory.OnCancel();
			}
		}

		private void OnCanFinish(object sender, CanExecuteRoutedEventArgs e)
		{
			if (Factory == null)
			{
				e.CanExecute = false;
				return;
			}

			e.CanExecute = Factory.OnCanFinish();
		}

		private void OnFinish(object sender, ExecutedRoutedEventArgs e)
		{
			if (Factory != null)
			{
				// Setting the flag before finishing keeps the Shift+Enter release from also
				// calling OnEnter.
				_factoryCalled = true;
				Factory.OnFinish();
			}
		}

		private void OnCanConfirm(object sender, CanExecuteRoutedEventArgs e)
		{
			if (Factory == null)
			{
				e.CanExecute = false;
				return;
			}

			e.CanExecute = true;
		}

		private void OnConfirm(object sender, ExecutedRoutedEventArgs e)
		{
			if (Factory != null)
			{
				// Zaznacim ze potvrdenie bolo voslane
				_factoryCalled = true;
				Factory.OnEnter();
			}
		}

		private static void OnFactoryChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var factoryEditor = sender as SceneNodeFactoryEditor;
			factoryEditor._factoryCalled = false;

			if (e.OldValue is ObservableWithStateMachine<Vector3> oldFactory)
			{
				// Handlers on the old factory and its edited node are removed first, so they no
				// longer trigger a command requery.
				oldFactory.PropertyChanged -= OnFactoryPropertyChanged;

				var oldNodeFactory = oldFactory as SceneNodeFactory<Vector3>;
				if (oldNodeFactory != null)
				{
					RegisterFactoryEditedNodePropertyChanged(oldNodeFactory.EditedNode, false);
				}
			}

			if (e.NewValue is ObservableWithStateMachine<Vector3> newFactory)
			{
				newFactory.PropertyChanged += OnFactoryPropertyChanged;
				factoryEditor.UpdateVector3Templates();

				var newNodeFactory = newFactory as SceneNodeFactory<Vector3>;
				if (newNodeFactory != null)
				{
					// The mode selector is shown only when the factory offers more than one mode,
					// e.g. two modes show it and one hides it.
					factoryEditor.ShowFactoryModeSelector = newNodeFactory.FactoryModes.Length > 1;
					RegisterFactoryEditedNodePropertyChanged(newNodeFactory.EditedNode, true);
				}

				// Forces WPF to re-evaluate CanExecute for the bound commands against the new
				// factory.
				CommandManager.InvalidateRequerySuggested();
				factoryEditor.Visibility = Visibility.Visible;
			}
			else
			{
				factoryEditor.Visibility = Visibility.Collapsed;
			}
		}

		private static void RegisterFactoryEditedNodePropertyChanged(ISceneNode<Vector3> editedNode, bool register)
		{
			if (editedNode == null)
			{
				return;
			}
			
			// Removing before adding keeps a node from being subscribed twice when it is
			// registered again.
			editedNode.PropertyChanged -= OnEditedNodePropertyChanged;

			if (register)
			{
				editedNode.PropertyChanged += OnEditedNodePropertyChanged;
			}
		}

		private static void OnFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Moves the edited-node subscription from the old node to the new one. The old and new
			// values come only from the library's own event args, so with plain
			// PropertyChangedEventArgs both are null and nothing changes.
			if (e.PropertyName == nameof(SceneNodeFactory<Vector3>.EditedNode))
			{
				var editedNodePropertyEventArgs = e as LorsaRa.Common.Events.PropertyChangedEventArgs;
				RegisterFactoryEditedNodePropertyChanged((e as LorsaRa.Common.Events.PropertyChangedEventArgs)?.OldValue as ISceneNode<Vector3>, false);
				RegisterFactoryEditedNodePropertyChanged(editedNodePropertyEventArgs?.NewValue as ISceneNode<Vector3>, true);
			}
		}

		private static void OnEditedNodePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Any change to the edited node may alter whether finish or undo is possible, so
			// command states are requeried.
			CommandManager.InvalidateRequerySuggested();
		}
	}
}
