using LorsaRa.Common;
using LorsaRa.Data;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Factories;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using LorsaRa.Common.MVVM;
using WpfApplication = System.Windows.Application;

namespace BuildingDesign.Tutorials
{
    /// <summary>
    /// Represents tutorial chapter.
    /// </summary>
    public class Chapter
    {
        #region Fields

        /// <summary>
        /// The tutorial.
        /// </summary>
        private Tutorial _tutorial;

        /// <summary>
        /// The Dictionary table with comments.
        /// </summary>
        private Dictionary<int, List<string>> _comments;

        #endregion //Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the type.
        /// </summary>
        private Chapter()
        {
            Steps = new List<IStep>();
            _comments = new Dictionary<int, List<string>>();
        }

        /// <summary>
        /// Initializes a new instance of the type.
        /// </summary>
        /// <param name="tutorial">The tutorial.</param>
        public Chapter(Tutorial tutorial)
            : this()
        {
            _tutorial = tutorial;
        }

        #endregion //Constructors

        #region Properties

        /// <summary>
        /// Gets the steps.
        /// </summary>
        /// <value>
        /// The steps.
        /// </value>
        public List<IStep> Steps { get; private set; }

        /// <summary>
        /// Gets the tutorial.
        /// </summary>
        /// <value>
        /// The tutorial.
        /// </value>
        public Tutorial Tutorial
        {
            get { return _tutorial; }
        }

        #endregion //Properties

        #region Methods

        /// <summary>
        /// Adds the comment CS.
        /// </summary>
        /// <param name="comment">The comment.</param>
        public void AddCommentCS(string comment)
        {
            AddComment(CultureInfo.GetCultureInfo("cs").LCID, comment);
        }
        
        /// <summary>
        /// Adds the comment.
        /// </summary>
        /// <param name="comment">The comment.</param>
        public void AddCommentSK(string comment)
        {
            AddComment(CultureInfo.GetCultureInfo("sk").LCID, comment);
        }

        /// <summary>
        /// Adds the comment EN.
        /// </summary>
        /// <param name="comment">The comment.</param>
        public void AddCommentEN(string comment)
        {
            AddComment(CultureInfo.GetCultureInfo("en").LCID, comment);
        }

        /// <summary>
        /// Adds the comment CS.
        /// </summary>
        /// <param name="comments">The comments.</param>
        public void AddCommentCS(params string[] comments)
        {
            int lcid = CultureInfo.GetCultureInfo("cs").LCID;
            foreach (string commnet in comments)
            {
                AddComment(lcid, commnet);
            }
        }

        /// <summary>
        /// Adds the comment.
        /// </summary>
        /// <param name="comments">The comments.</param>
        public void AddCommentSK(params string[] comments)
        {
            int lcid = CultureInfo.GetCultureInfo("sk").LCID;
            foreach (string commnet in comments)
            {
                AddComment(lcid, commnet);
            }
        }

        /// <summary>
        /// Adds the comment EN.
        /// </summary>
        /// <param name="comments">The comments.</param>
        public void AddCommentEN(params string[] comments)
        {
            int lcid = CultureInfo.GetCultureInfo("en").LCID;
            foreach (string commnet in comments)
            {
                AddComment(lcid, commnet);
            }
        }

        /// <summary>
        /// Adds the comment.
        /// </summary>
        /// <param name="lcid">The locality.</param>
        /// <param name="comment">The comment.</param>
        public void AddComment(int lcid, string comment)
        {
            List<string> list;
            // The list for a locale is created on first use, and later comments are appended in
            // call order.
            if (_comments.TryGetValue(lcid, out list) == false)
            {
                list = new List<string>();
                _comments[lcid] = list;
            }
            list.Add(comment);
        }

        /// <summary>
        /// Gets the comments.
        /// </summary>
        public List<string> GetComments(CultureInfo cultureInfo)
        {
            ValidationHelper.ValidateNonNullArgument(cultureInfo, nameof(cultureInfo));
            // Comments are stored under neutral-culture LCIDs, so a specific culture such as cs-CZ
            // is mapped to its neutral culture before the lookup.
            cultureInfo = Helper.GetNeutralCulture(cultureInfo);
            _comments.TryGetValue(cultureInfo.LCID, out var list);
            // Returns null, not an empty list, when no comment was added for that culture.
            return list;
        }

        /// <summary>
        /// Adds the empty step.
        /// </summary>
        public void AddEmptyStep()
        {
            Steps.Add(new Step(false, (Chapter chapter) => { }));
        }

        /// <summary>
        /// Adds the step.
        /// </summary>
        /// <param name="action">The action.</param>
        public void AddStep(Action<Chapter> action)
        {
            Steps.Add(new Step(false, action));
        }

        /// <summary>
        /// Updates UI.
        /// Please feel free to use only when it is vital for the tutorial. 
        /// </summary>
        /// <param name="action">The action.</param>
        public void AddUIStep(Action<Chapter> action)
        {
            Steps.Add(new Step(true, action));
        }

        /// <summary>
        /// Adds the step.
        /// </summary>
        /// <param name="action">The action.</param>
        public void AddStep(Func<Chapter, bool> action)
        {
            Steps.Add(new Step(false, action));
        }

        /// <summary>
        /// Records the view model editation.
        /// </summary>
        /// <param name="wasViewModelOpenedWithPreviousStep">if set to <c>true</c> [was view model opened with previous step].</param>
        public IDisposable RecordViewModelEditation<T>(bool wasViewModelOpenedWithPreviousStep = true)
            where T : LorsaRa.Common.MVVM.IViewModel
        {
            // A recording object is returned only when a WPF application is running; otherwise a
            // disposable that does nothing is returned, and steps added inside the using block
            // stay in place as ordinary steps.
            if (WpfApplication.Current != null)
            {
                return new StepRecord(this, typeof(T), wasViewModelOpenedWithPreviousStep);
            }
            else
            {
                return new BuildingDesignInitialization.NoOpDisposable();
            }
        }

        #region Command Steps

        /// <summary>
        /// Adds the command step.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        public void AddCommandStep<T>(string commandName)
            where T : class, IViewModel
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(commandName, nameof(commandName));

            AddStep
            (
                (Chapter ch) =>
                {
                    T viewModel = ch.Tutorial.ViewModel<T>();
                    // Returning false without executing lets the tutorial runner treat the step as
                    // not yet done, so the command is retried once it becomes executable.
                    if (!viewModel.CanExecuteCommand(commandName, null))
                    {
                        return false;
                    }
                    viewModel.ExecuteCommand(commandName, null);
                    return true;
                }
            );
        }

        /// <summary>
        /// Adds the command step.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        /// <param name="getParameter">The parameters.</param>
        public void AddCommandStepWithMove<T>(string commandName, Func<object>? getParameter = null) 
            where T : class, IViewModel
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(commandName, nameof(commandName));

            // The cursor move is a UI step queued immediately before the command step, so the
            // pointer reaches the command before it executes.
            AddUIStep((Chapter ch) => ch.Tutorial.MoveCursorToCommand(commandName));
            
            AddStep
            (
                (Chapter ch) =>
                {
                    T viewModel = ch.Tutorial.ViewModel<T>();
                    // The value is tested for null before any command call, so a missing view
                    // model fails with the type name in the message.
                    ValidationHelper.ValidateNonNullArgument(viewModel, $"Failed to find view model of type: {typeof(T).FullName}.");
                    // The parameter is produced when the step runs, not when it is added, so it
                    // can reflect the state at that time.
                    object? parameter = getParameter == null ? null : getParameter();
                    if (!viewModel.CanExecuteCommand(commandName, parameter))
                    {
                        return false;
                    }
                    viewModel.ExecuteCommand(commandName, parameter);
                    return true;
                }
            );
        }

        /// <summary>
        /// Inserts the command step.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="commandName">Name of the command.</param>
        public void InsertCommandStepWithMove<T>(int index, string commandName)
            where T : class, IViewModel
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(commandName, nameof(commandName));

            // The cursor-move step is placed at index and the command step at index + 1, keeping
            // the same pair order as AddCommandStepWithMove.
            Steps.Insert(index, new Step(true, (Chapter ch) => ch.Tutorial.MoveCursorToCommand(commandName)));
            Steps.Insert
            (
                index + 1,
                new Step
                (
                    false,
                    (Chapter ch) =>
                    {
                        T viewModel = ch.Tutorial.ViewModel<T>();
                        if (!viewModel.CanExecuteCommand(commandName, null))
                        {
                            return false;
                        }
                        viewModel.ExecuteCommand(commandName, null);
                        return true;
                    }
                )
            );
        }

        /// <summary>
        /// Scene Node factory Step.
        /// </summary>
        /// <param name="commandName">Scene Node factory commandname.</param>
        public void AddSceneNodeFactoryStep<T>(string commandName) where T : SceneNodeFactory<Vector3>
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(commandName, nameof(commandName));

            AddUIStep((Chapter ch) => ch.Tutorial.MoveCursorToCommand(commandName));
            AddStep
            (
                (Chapter ch) =>
                {
                    var project = ch.Tutorial.ViewModel<BuildingDesign.Project.ProjectViewModel>();
                    // First throws when the project has no observer of type T, and FactoryModes[0]
                    // requires at least one mode; the first mode is the one always used.
                    T factory = project.Observers.OfType<T>().First();
                    if (!project.CanExecuteCommand(commandName, factory.FactoryModes[0]))
                    {
                        return false;
                    }
                    project.ExecuteCommand(commandName, factory.FactoryModes[0]);
                    return true;
                }
            );
        }
        #endregion //Command Steps

        #endregion //Methods

        #region StepRecord

        /// <summary>
        /// Represents record of view model editation within a tutorial chapter.
        /// </summary>
        private class StepRecord : IDisposable
        {
            /// <summary>
            /// The view model type.
            /// </summary>
            private Type _viewModelType;

            /// <summary>
            /// The chapter.
            /// </summary>
            Chapter _chapter;

            /// <summary>
            /// Bool flag.
            /// </summary>
            private bool _wasViewModelOpenedWithPreviousStep;

            /// <summary>
            /// The starting index.
            /// </summary>
            private int _startingIndex;

            /// <summary>
            /// The number of chapters.
            /// </summary>
            private int _chaptersCount;

            /// <summary>
            /// Initializes a new instance of the <see cref="StepRecord" /> class.
            /// </summary>
            /// <param name="chapter">The chapter.</param>
            /// <param name="viewModelType">Type of the view model.</param>
            /// <param name="wasViewModelOpenedWithPreviousStep">Bool flag.</param>
            /// <exception cref="System.ArgumentNullException">chapter</exception>
            public StepRecord(Chapter chapter, Type viewModelType, bool wasViewModelOpenedWithPreviousStep)
            {
                ValidationHelper.ValidateNonNullArgument(chapter, nameof(chapter));
                _chapter = chapter;
                // Steps added after this point, up to Dispose, form the recorded range.
                _startingIndex = _chapter.Steps.Count;
                _chaptersCount = _chapter.Tutorial.Chapters.Count;
                _viewModelType = viewModelType;
                _wasViewModelOpenedWithPreviousStep = wasViewModelOpenedWithPreviousStep;
            }

            /// <summary>
            /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
            /// </summary>
            public void Dispose()
            {
                // Comparing against the chapter count taken at construction rejects a recording
                // that spanned a new chapter, because the moved steps would then belong to a
                // different chapter than the one they were cut from.
                if (_chaptersCount != _chapter.Tutorial.Chapters.Count)
                {
                    throw new InvalidOperationException("Chapters can not be added while recording view model editation.");
                }

                // Every step added to the chapter since construction is moved out, in order, into
                // recordedSteps; they no longer run as ordinary steps and are replayed only from
                // inside the navigation handler.
                List<IStep> recordedSteps = new List<IStep>(_chapter.Steps.Count - _startingIndex);
                while (_chapter.Steps.Count > _startingIndex)
                {
                    recordedSteps.Add(_chapter.Steps[_startingIndex]);
                    _chapter.Steps.RemoveAt(_startingIndex);
                }

                int index = _startingIndex;
                // When the dialog is opened by the step just before the recording, the replay step
                // must be inserted before it so the navigation handler is installed before that
                // step opens the view model.
                if (_wasViewModelOpenedWithPreviousStep)
                {
                    index--;
                }
                // Math.Max keeps the index at zero when the recording began on an empty chapter
                // and the previous-step flag is set, where the index would otherwise be minus one.
                _chapter.Steps.Insert
                (   
                    Math.Max(0, index),
                    new Step
                    (
                        false,
                        (Chapter ch) =>
                        {
                            // The replacement navigation is installed only when this step runs, so
                            // the recorded steps replay while the dialog for _viewModelType is
                            // being opened, and the previous handler is restored afterwards.
                            Func<IViewModel, bool?>? oldNavigation = NavigationService.Current.GetNavigation(_viewModelType);
                            NavigationService.Current.SetNavigation
                            (
                                _viewModelType,
                                (IViewModel d) =>
                                {
                                    int count = 0;
                                    // The queue is consumed in order; a step that reports false is
                                    // put back at the front and retried, so no later step runs
                                    // before an earlier one succeeds.
                                    while (recordedSteps.Count > 0)
                                    {
                                        IStep step = recordedSteps[0];
                                        recordedSteps.RemoveAt(0);
                                        if (step.DoTheStep(ch))
                                        {
                                            continue;
                                        }

                                        recordedSteps.Insert(0, step);
                                        // Each retry waits 25 ms and then pumps the dispatcher so
                                        // pending UI work inside the open dialog can complete
                                        // before the step is tried again.
                                        Thread.Sleep(25);
                                        ProcessDispatcherEvents();

                                        count++;
                                        // 3000 retries at 25 ms each give roughly 75 seconds of
                                        // waiting, plus dispatcher time, before the replay is
                                        // abandoned with an exception.
                                        if (count == 3000)
                                        {
                                            throw new InvalidOperationException("Tutorial step took too long. ");
                                        }
                                    }

                                    // Restoring the previous navigation is reached only when all
                                    // recorded steps succeed; if the timeout is thrown, the
                                    // replacement handler stays registered.
                                    NavigationService.Current.SetNavigation(_viewModelType, oldNavigation);
                                    // recordedSteps is captured by the closure and emptied during
                                    // replay, so running this step a second time would replay
                                    // nothing.
                                    return true;
                                }
                            );
                        }
                    )
                );

                // Clearing the chapter makes a second Dispose fail instead of recording the same
                // range again.
                _chapter = null;
            }

            [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
            private static void ProcessDispatcherEvents()
            {   
                // Pushing a nested frame that a background-priority callback closes runs every
                // queued dispatcher operation of higher priority before control returns.
                var frame = new System.Windows.Threading.DispatcherFrame();
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke
                (
                    System.Windows.Threading.DispatcherPriority.Background,
                    new System.Windows.Threading.DispatcherOperationCallback(ExitFrame),
                    frame
                );
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }

            private static object? ExitFrame(object frame)
            {
                ((System.Windows.Threading.DispatcherFrame)frame).Continue = false;

                return null;
            }
        }
        #endregion //StepRecord 
    }
}
