/*
 * Tracks a guided tour made of chapters of steps and a current position in it, given by a chapter
 * index and a step index. Callers move forward or back and ask for the step to play. Reset
 * subscribes to navigation events, and from then on the view models being navigated to are
 * tracked, so that steps can look up a view model by type. A family of MoveCursorTo methods finds
 * a WPF element and moves the mouse onto it. The elements found are property controls, buttons,
 * menu items, grid cells, tree items and viewport points. The element is then highlighted and
 * remembered in Data for GetHighlightedElement.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.WPF.Scene;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Project;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Tutorials;

[DebuggerDisplay("{Name}")]
public class Tutorial : NotifyPropertyChangeSimple
{
	/// <summary>
	/// The versions (plugins) the tutorial is for are its tags; the array is kept as passed, not copied.
	/// </summary>
	public Tutorial(string id, string name, DateTime date, params string[] versions)
	{
		// Only id and name are checked; date and versions are stored as given.
		ValidationHelper.ValidateNonNullOrEmptyArgument(id, "id");
		ValidationHelper.ValidateNonNullOrEmptyArgument(name, "name");
		ViewModels = new List<IViewModel>();
		_chapters = new List<Chapter>();
		Date = date;
		Name = name;
		Id = id;
		Tags = versions;
		Data = new Dictionary<string, object>();
	}

	public string Name { get; private set; }

	public string Id { get; private set; }

	private bool _isRecent;

	public bool IsRecent
	{
		get
		{
			return _isRecent;
		}
		set
		{
			// The inequality test passed in lets SetValue raise a change notification only when
			// the value actually changes.
			SetValue(nameof(IsRecent), _isRecent != value, value, ref _isRecent);
		}
	}

	public DateTime Date { get; private set; }

	public bool IsPinned { get; private set; }

	public string[] Tags { get; private set; }

	/// <summary>
	/// Joins the tags with commas, for display.
	/// </summary>
	public string TagsText => Tags.ToText(null, ",");

	public List<IViewModel> ViewModels { get; private set; }

	private List<Chapter> _chapters;

	public IList<Chapter> Chapters => _chapters;

	/// <summary>
	/// Ranges from 0 to Chapters.Count, where Count means the tutorial has ended; StepForward can
	/// move it there.
	/// </summary>
	private int _chapterIndex;

	public int ChapterIndex
	{
		get
		{
			return _chapterIndex;
		}
		private set
		{
			SetValue(nameof(ChapterIndex), _chapterIndex != value, value, ref _chapterIndex);
		}
	}

	/// <summary>
	/// Unlike ChapterIndex, this raises no change notification.
	/// </summary>
	public int StepIndex { get; private set; }

	/// <summary>
	/// Scratch state for one run; MoveCursorTo stores the last highlighted element under
	/// "HighlightedElement", and Clear empties it.
	/// </summary>
	public Dictionary<string, object> Data { get; private set; }

	/// <summary>
	/// Null when the current project view model is not a ProjectViewModel; several cursor helpers
	/// dereference it without a check.
	/// </summary>
	public ProjectViewModel ProjectViewModel => AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as ProjectViewModel;

	public Chapter AddChapter()
	{
		// The chapter keeps a back reference to this tutorial, which steps use to call the cursor
		// helpers.
		Chapter chapter = new Chapter(this);
		_chapters.Add(chapter);
		return chapter;
	}

	public IList<string> GetCurrentStepCommentary(CultureInfo cultureInfo)
	{
		// Returns the commentary of the whole current chapter, not of the single step; null once
		// the position is past the last chapter.
		if (ChapterIndex >= 0 && ChapterIndex < _chapters.Count)
		{
			return _chapters[ChapterIndex].GetComments(cultureInfo);
		}
		return null;
	}

	public List<string> GetAllCommentary(CultureInfo cultureInfo)
	{
		List<string> commentary = new List<string>();
		// Chapters that return null commentary are skipped, so the result is never null but may be
		// empty.
		foreach (var chapter in _chapters)
		{
			var comment = chapter.GetComments(cultureInfo);
			if (comment != null)
				commentary.AddRange(comment);
		}
		return commentary;
	}

	/// <summary>
	/// Moves step to the next position.
	/// </summary>
	/// <returns>If the tutorial has not yet ended.</returns>
	public bool StepForward()
	{
		if (ChapterIndex >= _chapters.Count)
			return false;
		var chapter = _chapters[ChapterIndex];

		// Example: with 3 steps and StepIndex 2, the position moves to the next chapter at step 0.
		// If that was the last chapter, ChapterIndex becomes Count and false is returned. An empty
		// chapter is also left at once, because Count - 1 is -1.
		if (StepIndex < chapter.Steps.Count - 1)
			StepIndex++;
		else
		{
			ChapterIndex++;
			StepIndex = 0;

			return ChapterIndex < _chapters.Count;
		}
		return true;
	}

	public bool StepForwardWillMoveToNextChapter()
	{
		if (ChapterIndex >= _chapters.Count)
			return false;

		var chapter = _chapters[ChapterIndex];
		// Returns true when the next StepForward will cross into the next chapter or end the
		// tutorial.
		if (StepIndex < chapter.Steps.Count - 1)
			return false;
		return true;
	}

	/// <summary>
	/// Stepping back from chapter 0, step 0 leaves the position on chapter 0, step 0.
	/// </summary>
	public void StepBackward()
	{
		// After the end (ChapterIndex == Count, StepIndex 0) this lands on the last step of the
		// last chapter. Moving into an empty chapter leaves StepIndex at -1, for which
		// GetStepToPlay returns null.
		StepIndex--;
		if (StepIndex < 0)
		{
			if (ChapterIndex <= 0)
			{
				StepIndex = 0;
				return;
			}
			ChapterIndex--;
			StepIndex = _chapters[ChapterIndex].Steps.Count - 1;
		}
	}

	public IStep? GetStepToPlay()
	{
		// Returns null for any position out of range, including the ended state.
		if (ChapterIndex < 0 || ChapterIndex >= _chapters.Count)
			return null;
		var chapter = _chapters[ChapterIndex];
		if (StepIndex < 0 || StepIndex >= chapter.Steps.Count)
			return null;
		var step = chapter.Steps[StepIndex];
		return step;
	}

	public void Reset()
	{
		StepIndex = 0;
		ChapterIndex = 0;
		// Clear unsubscribes before Init subscribes again, so repeated resets do not attach the
		// handlers twice. Clear also empties ViewModels, which Init then reseeds.
		Clear();
		Init();
	}

	public void Clear()
	{
		ViewModels.Clear();
		Data.Clear();
		// The navigation service is touched only when the running application is this app's
		// initialization type.
		if (AppInitialization.Instance is BuildingDesignInitialization)
		{
			NavigationService.Current.Navigating -= OnNavigating;
			NavigationService.Current.Navigated -= OnNavigated;
		}
	}

	private void OnNavigating(object? sender, ValueEventArgs<IViewModel> e)
	{
		// The view model from Navigating is appended and the one from Navigated is removed, so the
		// newest entries sit at the end of the list, where ViewModel<T> looks first.
		ViewModels.Add(e.Value);
	}

	private void OnNavigated(object? sender, NavigatedEventArgs e)
	{
		ViewModels.Remove(e.ViewModel);
	}

	private void Init()
	{
		if (AppInitialization.Instance is BuildingDesignInitialization)
		{
			// The projects view model is the base entry, present even before any navigation.
			ViewModels.Add(AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel);
			NavigationService.Current.Navigating += OnNavigating;
			NavigationService.Current.Navigated += OnNavigated;
		}
	}

	public T? ViewModel<T>() where T : class, IViewModel
	{
		// Most recent modal dialogs on the top.
		T? viewModel = ViewModels.LastOrDefault(v => v is T) as T;

		// Search is based on type, wich might lead to some irregularities (secondary viewmodels not chosen etc).
		// When viewmodel is not found in the stack, to make things more robust, we search in some particular spots.
		
		// 1. Status bars.
		if (viewModel == null)
			viewModel = ProjectViewModel.StatusBarViewModels.OfType<T>().FirstOrDefault();

		// 2. Properties.
		if (viewModel == null)
			viewModel = ProjectViewModel.PropertiesControlSelectedItem as T;

		// 3. Summary Page.
		if (viewModel == null && typeof(ISumarryPageViewModel).IsAssignableFrom(typeof(T)))
		{
			// Recursive lookup of the summary page view model; from here the result of its page
			// list is returned even when null, so the window search is skipped.
			var summaryPageViewModel = ViewModel<BuildingDesign.Computations.Summary.ViewModel>();
			if (summaryPageViewModel != null)
				return summaryPageViewModel.PageViewModels.OfType<T>().FirstOrDefault();
		}

		// 4. Whole window search; a view model hosted in the main window takes precedence.
		if (Application.Current != null)
		{
			var mainWindow = Application.Current.MainWindow;
			// A match hosted in the main window overrides whatever the earlier steps found.
			var mainContentViewModel = (mainWindow.FindChild((DependencyObject d) => d is ViewHost host && host.ViewModel is T) as ViewHost)?.ViewModel as T;
			if (mainContentViewModel != null)
				return mainContentViewModel;
		}
		return viewModel;
	}

	/// <summary>
	/// Marks the tutorial as recent if its date lies in the future.
	/// </summary>
	/// <param name="dateTime"></param>
	public void UpdateIsRecent(DateTime dateTime)
	{
		// TimeSpan.Days truncates toward zero, so the date must be at least one whole day later.
		// Example: a Date 12 hours after dateTime gives -0.5 days, Days 0, and the tutorial is not
		// recent. A Date 30 hours later gives Days -1, and it is recent.
		IsRecent = (dateTime - Date).Days < 0;
	}

	public DependencyObject? GetHighlightedElement()
	{
		Data.TryGetValue("HighlightedElement", out var highlightedElement);
		return highlightedElement as DependencyObject;
	}

	public static int Compare(Tutorial a, Tutorial b)
	{
		// Usable as a Comparison<Tutorial>: recent tutorials sort first, because
		// true.CompareTo(false) is 1 and is negated, and then newer dates come first.
		var compareRecent = -a.IsRecent.CompareTo(b.IsRecent);
		if (compareRecent != 0)
			return compareRecent;
		return b.Date.CompareTo(a.Date);
	}

	public void MoveCursorToProperty(IProperty property)
	{
		ValidationHelper.ValidateNonNullArgument(property, "property");
		var propertyControl = GetPropertyControl(property, Helper.GetCurretWindowExceptTutorialViewModel()!, false);
		MoveCursorTo(propertyControl);
	}

	public void MoveCursorToPropertyInPopup(IProperty property)
	{
		ValidationHelper.ValidateNonNullArgument(property, "property");
		// Open popups are tried in turn until the cursor is placed on a matching control in one of
		// them.
		foreach (var popup in PopupHelper.GetOpenPopups())
		{
			var propertyControl = GetPropertyControl(property, popup, null);
			if (MoveCursorTo(propertyControl))
				return;
		}
	}

	public void MoveCursorToPropertyChain(params IProperty[] property)
	{
		ValidationHelper.ValidateNonNullArgument(property, "property");
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;

		DependencyObject context = currentWindow;
		for (int i = 0; i < property.Length; i++)
		{
			// Each property's control becomes the search root for the next property. A missing
			// link makes every later lookup return null, and MoveCursorTo(null) then does nothing.
			context = GetPropertyControl(property[i], context, false)!;
		}
		MoveCursorTo(context as UIElement);
	}

	public void MoveCursorToProperty(string propertyName)
	{
		ValidationHelper.ValidateNonNullOrEmptyArgument(propertyName, "propertyName");
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;

		// Matches by property name only, ignoring the owner type, and takes the first control
		// found.
		var propertyControl = currentWindow.AllChildrenWithLeafFilter((DependencyObject d) => d is PropertyControl, false, false).OfType<PropertyControl>().ToArray()
			.FirstOrDefault(pc => pc.Property?.Name == propertyName);
		MoveCursorTo(propertyControl);
	}

	public void MoveCursorToCommand(string commandName)
	{
		ValidationHelper.ValidateNonNullOrEmptyArgument(commandName, "commandName");
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;
		// Search order: a visible button in the current window, then the scene viewer's context
		// menu, then the window's Menu. The menu is also tried when an element was found but the
		// cursor could not be placed on it.
		var button = FindButton(commandName, currentWindow);
		if (button == null)
		{
			var sceneViewer = ProjectViewModel?.SceneEditor?.CurrentRenderWindow?.SceneViewer;
			button = FindMenuItem(commandName, sceneViewer?.ContextMenu);
		}
		if (!MoveCursorTo(button))
		{
			var menu = currentWindow.FindChild<Menu>()!;
			if (menu != null)
			{
				button = FindMenuItem(commandName, menu );
				MoveCursorTo(button);
			}
		}
	}

	/// <summary>
	/// Gets <see cref="PropertyControl"/> in the current window.
	/// </summary>
	/// <param name="property">Property to search for.</param>
	/// <returns><see cref="PropertyControl"/> in the current window.</returns>
	public PropertyControl? GetPropertyControl(IProperty property)
	{
		ValidationHelper.ValidateNonNullArgument(property, "property");
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		return GetPropertyControl(property, currentWindow, false);
	}

	private static PropertyControl? GetPropertyControl(IProperty property, DependencyObject? window, bool? logicalTree)
	{
		if (window == null)
			return null;
		var propertyControls = window.AllChildrenWithLeafFilter((DependencyObject d) => d is PropertyControl, logicalTree, false).OfType<PropertyControl>().ToList();

		// Sometimes property is wrapped in different layers.
		// When no direct match is found, search by the name suffix and the innermost wrapped property.
		var result = propertyControls.FirstOrDefault(pc => pc.Property?.Name == property.Name && pc.Property?.OwnerType == property.OwnerType);
		if (result == null)
		{
			// Second pass: a control whose property name ends with "." plus the name is also
			// accepted. For the name "Width" that is any name ending in ".Width", provided the
			// innermost unwrapped property has the same owner type.
			string name = "." + property.Name;
			result = propertyControls.FirstOrDefault(pc =>
			{
				if (pc.Property == null)
					return false;
				string propertyName = pc.Property.Name;
				var innerMostProperty = LorsaRa.Common.PropertyDefinitions.Helper.UnwrapAll(pc.Property, true).Last();
				return propertyName != null && propertyName.EndsWith(name) && innerMostProperty.OwnerType == property.OwnerType;
			});
		}
		return result;
	}

	private static MenuItem? FindMenuItem(string commandName, DependencyObject? parent)
	{
		if (parent == null)
			return null;
		var menuItem = parent.FindChild((d) => d is MenuItem menuItem && (menuItem.Command as RelayCommandBase)?.Name == commandName) as MenuItem;
		if (menuItem != null)
		{
			// Opens every ancestor menu item, in reverse of the order Parents yields them, so that
			// a nested item becomes visible before the cursor moves to it.
			foreach (var item in menuItem.Parents().OfType<MenuItem>().Reverse())
			{
				item.IsSubmenuOpen = true;
			}
		}
		return menuItem;
	}

	private static UIElement? FindButton(string commandName, DependencyObject? parent)
	{
		return parent.FindChild((d) =>
		{
			// Hidden buttons are skipped; a match is by command name, for either relay commands or
			// routed UI commands.
			if (d is not ButtonBase button || !button.IsVisible)
				return false;
			var command = button.Command;
			if (command is RelayCommandBase relayCommand)
				return relayCommand.Name == commandName;
			else if (command is RoutedUICommand routedCommand)
				return routedCommand.Name == commandName;
			return false;

		}) as UIElement;
	}

	public void MoveCursorToCommand(RoutedUICommandEx command)
	{
		ValidationHelper.ValidateNonNullArgument(command, "command");
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;

		// Matches on the same command instance, not on its name.
		var button = currentWindow.FindChild((d) => d is ButtonBase b && b.Command == command) as ButtonBase;
		MoveCursorTo(button);
	}

	public void MoveCursorToDataContext(object dataContext)
	{
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;

		// Object == compares references, so only the exact data context instance matches.
		var button = currentWindow.FindChild((d) => d is FrameworkElement fe && fe.DataContext == dataContext) as UIElement;
		MoveCursorTo(button);
	}

	public void MoveCursorToDataContext(Predicate<object> dataContextPredicate)
	{
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;

		var button = currentWindow.FindChild((d) => d is FrameworkElement fe && dataContextPredicate(fe.DataContext)) as UIElement;
		MoveCursorTo(button);
	}

	public void MoveCursorToCell(int row, int column)
	{
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;

		var dataGrid = currentWindow.FindChild((d) => d is DataGrid) as DataGrid;
		// Row and column are zero-based and counted in the order AllChildren yields the rows and
		// cells. Only the matching row's cells are counted, so columnCounter needs no reset.
		int rowCounter = 0;
		int columnCounter = 0;
		foreach (var rowItem in dataGrid.AllChildren(true, null, null).OfType<DataGridRow>())
		{
			if (rowCounter++ == row)
			{
				foreach (var columnItem in rowItem.AllChildren(true, null, null).OfType<DataGridCell>())
				{
					if (columnCounter++ == column)
					{
						MoveCursorTo(columnItem);
					}
				}
			}
		}
	}

	public void MoveCursorToDataContext(DependencyObject parent, object dataContext)
	{
		if (parent == null)
			return;

		var button = parent.FindChild((d) => d is FrameworkElement fe && fe.DataContext == dataContext) as UIElement;
		MoveCursorTo(button);
	}

	public void MoveCursorTo<T>() where T : UIElement
	{
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;
		var control = currentWindow.FindChild<T>();
		MoveCursorTo(control);
	}

	public void MoveCursorTo(string controlName)
	{
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;
		// Looks the control up by its element name.
		var control = currentWindow.FindChild(controlName, null, true) as UIElement;
		MoveCursorTo(control);
	}
	
	/// <summary>
	/// Moves cursor to the <see cref="UIElement"/> if it is visible.
	/// </summary>
	/// <param name="uiElement">element.</param>
	/// <returns>If the <see cref="UIElement"/> was found. It might not be fount if it was not yet rendered or it is outside the viewport.</returns>
	public bool MoveCursorTo(UIElement? uiElement)
	{
		if (uiElement == null)
			return false;
		// Nothing happens unless a screen point is found for the element. When it is, the element
		// is scrolled into view, the position is adjusted, the element is adorned, the cursor is
		// moved, and the element is remembered for GetHighlightedElement.
		if (Helper.GetPointOnScreen(uiElement, out var position))
		{
			position = Helper.BringIntoViewAndScrollNicely(uiElement, position);
			Helper.SetAdornerTo(uiElement);
			Helper.SetCursorPosition(position);
			Data["HighlightedElement"] = uiElement;
			return true;
		}
		return false;
	}

	public void MoveCursorTo(Predicate<DependencyObject> predicate)
	{
		var currentWindow = Helper.GetCurretWindowExceptTutorialViewModel();
		if (currentWindow == null)
			return;
		var control = currentWindow.FindChild(predicate, false) as UIElement;
		MoveCursorTo(control);
	}

	public void MoveCursorToTreeItem(object item)
	{
		// Resolves the tree entry for the item, then moves to the element in the tree's view host
		// whose DataContext is that entry.
		var treeViewItem = ProjectViewModel.TreeViewModel.FindTreeViewItem(item);
		if (treeViewItem == null)
			return;

		var viewHost = ProjectViewModel.TreeViewModel.FindViewHost(true);
		if (viewHost != null)
		{
			var element = viewHost.FindChild((d) => d is FrameworkElement fe && fe.DataContext == treeViewItem) as UIElement;
			MoveCursorTo(element);
		}
	}

	public void MoveCursorToPoint(Vector3 worldPosition)
	{
		var sceneViewer = ProjectViewModel.SceneEditor?.CurrentRenderWindow?.SceneViewer;
		// Converts the world point into viewport coordinates in place; without a scene viewer the
		// point stays in world coordinates.
		sceneViewer?.WorldToViewport?.TransformPoint(ref worldPosition);

		var viewHost = ProjectViewModel.FindViewHost(true);
		if (viewHost == null)
			ProjectViewModel.SceneEditor.CursorPositionOnViewportWithoutSnap = worldPosition.X12;
		else
		{
			// Moving the cursor to a position outside the window can fail, e.g. while a snap is active.
			// In that case the position is set on the viewport directly.
			try
			{
				// The viewport coordinates are taken relative to the render window container and
				// converted to screen coordinates for the cursor.
				var position = (viewHost.FindChild<RenderWindowContainerBase<Vector3>>() as UIElement)!.PointToScreen(new Point(worldPosition.X1, worldPosition.X2));
				Helper.SetCursorPosition(position);
			}
			catch
			{
				ProjectViewModel.SceneEditor.CursorPositionOnViewportWithoutSnap = worldPosition.X12;
			}
		}
	}
}
