using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.UI.WPF.MVVM;
using NavigationService = LorsaRa.Common.MVVM.NavigationService;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Helpers of WPF: the visual and logical trees, windows, templates and resources.
	/// </summary>
	public static partial class Helper
	{
		#region Trees

		/// <summary>
		/// The parent of <paramref name="element"/> in the visual tree, else in the logical tree
		/// (or the element a popup is placed on).
		/// </summary>
		public static DependencyObject GetParent(DependencyObject element)
		{
			if (element == null)
			{
				return null;
			}
			DependencyObject parent = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : null;
			if (parent == null)
			{
				parent = LogicalTreeHelper.GetParent(element);
			}
			if (parent == null && element is FrameworkElement fe)
			{
				parent = fe.Parent ?? fe.TemplatedParent;
			}
			if (parent == null && element is Popup popup)
			{
				parent = popup.PlacementTarget;
			}
			return parent;
		}

		/// <summary>
		/// The nearest element around <paramref name="element"/> (the element not included) that
		/// <paramref name="predicate"/> accepts.
		/// </summary>
		public static DependencyObject FindParent(this DependencyObject element, Func<DependencyObject, bool> predicate)
		{
			for (DependencyObject d = GetParent(element); d != null; d = GetParent(d))
			{
				if (predicate(d))
				{
					return d;
				}
			}
			return null;
		}

		/// <summary>
		/// The nearest <typeparamref name="T"/> around <paramref name="element"/>.
		/// </summary>
		public static T FindParent<T>(this DependencyObject element) where T : DependencyObject
		{
			return FindParent(element, d => d is T) as T;
		}

		/// <summary>
		/// The children of <paramref name="element"/> in the visual tree, or in the logical tree
		/// where it has no visual children.
		/// </summary>
		public static IEnumerable<DependencyObject> Children(DependencyObject element)
		{
			if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
			{
				int count = VisualTreeHelper.GetChildrenCount(element);
				if (count > 0)
				{
					for (int i = 0; i < count; i++)
					{
						yield return VisualTreeHelper.GetChild(element, i);
					}
					yield break;
				}
			}
			foreach (object child in LogicalTreeHelper.GetChildren(element))
			{
				if (child is DependencyObject d)
				{
					yield return d;
				}
			}
		}

		/// <summary>
		/// All the elements inside <paramref name="element"/>, breadth first.
		/// </summary>
		public static IEnumerable<DependencyObject> AllChildren(this DependencyObject element)
		{
			return AllChildrenWithLeafFilter(element, null);
		}

		/// <summary>
		/// All the elements inside <paramref name="element"/>, breadth first, or depth first when
		/// <paramref name="breadthFirst"/> is false.
		/// </summary>
		public static IEnumerable<DependencyObject> AllChildren(this DependencyObject element, bool breadthFirst)
		{
			return breadthFirst ? AllChildren(element) : Children(element).SelectMany(c => new[] { c }.Concat(AllChildren(c, false)));
		}

		/// <summary>
		/// All the elements inside <paramref name="element"/>, breadth first or depth first; the
		/// children of the elements <paramref name="isLeaf"/> accepts are not searched; with
		/// <paramref name="logicalTree"/> true the logical tree is searched.
		/// </summary>
		public static IEnumerable<DependencyObject> AllChildren(this DependencyObject element, bool breadthFirst, Func<DependencyObject, bool> isLeaf, bool? logicalTree)
		{
			if (breadthFirst)
			{
				return AllChildrenWithLeafFilter(element, isLeaf, logicalTree);
			}
			var children = logicalTree == true ? LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>() : Children(element);
			return children.SelectMany(c => new[] { c }.Concat(isLeaf != null && isLeaf(c) ? Enumerable.Empty<DependencyObject>() : AllChildren(c, false, isLeaf, logicalTree)));
		}

		/// <summary>
		/// The elements around <paramref name="element"/>, the nearest first.
		/// </summary>
		public static IEnumerable<DependencyObject> Parents(this DependencyObject element)
		{
			for (DependencyObject d = GetParent(element); d != null; d = GetParent(d))
			{
				yield return d;
			}
		}

		/// <summary>
		/// All the elements inside <paramref name="element"/>, breadth first; the children of the
		/// elements <paramref name="isLeaf"/> accepts are not searched. With
		/// <paramref name="logicalTree"/> the logical tree is searched, else the visual tree; with
		/// <paramref name="includeElement"/> the element itself comes first.
		/// </summary>
		public static IEnumerable<DependencyObject> AllChildrenWithLeafFilter(this DependencyObject element, Func<DependencyObject, bool> isLeaf, bool? logicalTree = false, bool includeElement = false)
		{
			if (element == null)
			{
				yield break;
			}
			var queue = new Queue<DependencyObject>();
			var seen = new HashSet<DependencyObject>();
			queue.Enqueue(element);
			seen.Add(element);
			while (queue.Count > 0)
			{
				DependencyObject current = queue.Dequeue();
				if (current != element || includeElement)
				{
					yield return current;
					if (current != element && isLeaf != null && isLeaf(current))
					{
						continue;
					}
				}
				foreach (DependencyObject child in logicalTree == true ? LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>() : Children(current))
				{
					if (seen.Add(child))
					{
						queue.Enqueue(child);
					}
				}
			}
		}

		/// <summary>
		/// The first <typeparamref name="T"/> inside <paramref name="element"/>.
		/// </summary>
		public static T FindChild<T>(this DependencyObject element) where T : DependencyObject
		{
			return element.AllChildren().OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// The first <typeparamref name="T"/> inside <paramref name="element"/> that
		/// <paramref name="predicate"/> accepts.
		/// </summary>
		public static T FindChild<T>(this DependencyObject element, Func<T, bool> predicate) where T : DependencyObject
		{
			return element.AllChildren().OfType<T>().FirstOrDefault(predicate);
		}

		/// <summary>
		/// The first element inside <paramref name="element"/> that <paramref name="predicate"/> accepts.
		/// </summary>
		public static DependencyObject FindChild(this DependencyObject element, Func<DependencyObject, bool> predicate)
		{
			return element.AllChildren().FirstOrDefault(predicate);
		}

		/// <summary>
		/// The first element inside <paramref name="element"/> that <paramref name="predicate"/>
		/// accepts, in its logical tree with <paramref name="logicalTree"/>.
		/// </summary>
		public static DependencyObject FindChild(this DependencyObject element, Predicate<DependencyObject> predicate, bool logicalTree)
		{
			return element.AllChildrenWithLeafFilter(null, logicalTree).FirstOrDefault(d => predicate(d));
		}

		/// <summary>
		/// The first <typeparamref name="T"/> inside <paramref name="element"/>, in its logical
		/// tree with <paramref name="logicalTree"/>.
		/// </summary>
		public static T FindChild<T>(this DependencyObject element, bool logicalTree) where T : DependencyObject
		{
			return element.AllChildrenWithLeafFilter(null, logicalTree).OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// The element named <paramref name="name"/> of type <paramref name="type"/> (any when null)
		/// inside <paramref name="element"/>, in its logical tree with <paramref name="logicalTree"/>.
		/// </summary>
		public static DependencyObject FindChild(this DependencyObject element, string name, Type type, bool logicalTree)
		{
			return element.AllChildrenWithLeafFilter(null, logicalTree).OfType<FrameworkElement>()
				.FirstOrDefault(e => e.Name == name && (type == null || type.IsInstanceOfType(e)));
		}

		/// <summary>
		/// The position of the first item (with <paramref name="fromStart"/>, else the last) of
		/// <paramref name="items"/> that <paramref name="match"/> accepts; -1 when none does.
		/// </summary>
		public static int IndexOf(this ItemCollection items, Func<object, bool> match, bool fromStart = true)
		{
			for (int i = 0; i < items.Count; i++)
			{
				int index = fromStart ? i : items.Count - 1 - i;
				if (match(items[index]))
				{
					return index;
				}
			}
			return -1;
		}

		/// <summary>
		/// The element named <paramref name="name"/> inside <paramref name="element"/>; with
		/// <paramref name="templateOnly"/>, only in the template of the element.
		/// </summary>
		public static DependencyObject FindChild(this DependencyObject element, string name, bool templateOnly = false)
		{
			if (element is Control control && control.Template != null)
			{
				control.ApplyTemplate();
				if (control.Template.FindName(name, control) is DependencyObject found)
				{
					return found;
				}
			}
			if (templateOnly)
			{
				return null;
			}
			return element.AllChildren().OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
		}

		/// <summary>
		/// Gives the keyboard focus to the element named <paramref name="name"/> inside
		/// <paramref name="element"/>.
		/// </summary>
		public static bool FocusChild(this DependencyObject element, string name)
		{
			if (!(FindChild(element, name, false) is UIElement child))
			{
				return false;
			}
			child.Focus();
			return child.IsKeyboardFocusWithin;
		}

		/// <summary>
		/// The view host that shows <paramref name="viewModel"/> in the current window (with
		/// <paramref name="allWindows"/>, in any window of the application).
		/// </summary>
		public static ViewHost FindViewHost(this IViewModel viewModel, bool allWindows = false)
		{
			if (viewModel == null || Application.Current == null)
			{
				return null;
			}
			IEnumerable<Window> windows = allWindows ? Application.Current.Windows.OfType<Window>() : new[] { GetCurrentWindow() };
			foreach (Window window in windows.Where(w => w != null))
			{
				ViewHost host = window.AllChildren().OfType<ViewHost>().FirstOrDefault(h => h.ViewModel == viewModel);
				if (host != null)
				{
					return host;
				}
			}
			return null;
		}

		#endregion

		#region Windows

		/// <summary>
		/// The active window of the application, else its main window.
		/// </summary>
		public static Window GetCurrentWindow()
		{
			Application application = Application.Current;
			if (application == null)
			{
				return null;
			}
			return application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? application.MainWindow;
		}

		/// <summary>
		/// The work area of the screen in device independent units.
		/// </summary>
		public static System.Drawing.Rectangle GetScreenBounds(Window window)
		{
			Rect area = SystemParameters.WorkArea;
			return new System.Drawing.Rectangle((int)area.X, (int)area.Y, (int)area.Width, (int)area.Height);
		}

		/// <summary>
		/// A window of type <typeparamref name="T"/> showing <paramref name="content"/>.
		/// </summary>
		public static T CreateWindow<T>(object content, Window owner, bool showInTaskbar, double width, double height, ResizeMode resizeMode, WindowStyle windowStyle, SizeToContent sizeToContent, WindowStartupLocation startupLocation) where T : Window, new()
		{
			var window = new T
			{
				Content = content,
				ShowInTaskbar = showInTaskbar,
				ResizeMode = resizeMode,
				WindowStyle = windowStyle,
				SizeToContent = sizeToContent,
				WindowStartupLocation = startupLocation,
			};
			if (width > 0)
			{
				window.Width = width;
			}
			if (height > 0)
			{
				window.Height = height;
			}
			if (owner != null && owner != window && owner.IsLoaded)
			{
				window.Owner = owner;
			}
			MVVM.Helper.EnsureShortcutsWork(window);
			return window;
		}

		/// <summary>
		/// Closes the window <paramref name="element"/> is in.
		/// </summary>
		public static void CloseParentWindow(this DependencyObject element)
		{
			Window window = element == null ? null : Window.GetWindow(element);
			window?.Close();
		}

		/// <summary>
		/// Closes the window <paramref name="element"/> is in with <paramref name="dialogResult"/>
		/// as the result of its ShowDialog; a window not shown as a dialog is just closed.
		/// </summary>
		public static void CloseParentWindow(this DependencyObject element, bool? dialogResult)
		{
			Window window = element == null ? null : Window.GetWindow(element);
			if (window == null)
			{
				return;
			}
			try
			{
				// Setting the result closes a dialog.
				window.DialogResult = dialogResult;
			}
			catch (InvalidOperationException)
			{
				window.Close();
			}
		}

		/// <summary>
		/// Asks the user whether to restart the program and, if so, starts
		/// <paramref name="fileName"/> (quoted or not; null: this program) with the arguments
		/// this program was started with, and ends this one.
		/// </summary>
		public static void RestartCurrentProcessWithQuestion(string caption, string question, string fileName)
		{
			if (NavigationService.Current.ShowMessageBox(question ?? Properties.Resources.RestartQuestion, caption, BradazaMessageBoxButton.YesNo, BradazaMessageBoxImage.Question, BradazaMessageBoxResult.Yes) != BradazaMessageBoxResult.Yes)
			{
				return;
			}
			var startInfo = new ProcessStartInfo((fileName ?? Environment.ProcessPath ?? ApplicationInfo.Instance.Path).Trim('"')) { UseShellExecute = false };
			foreach (string argument in ApplicationInfo.ActivationArgs)
			{
				startInfo.ArgumentList.Add(argument);
			}
			Process.Start(startInfo);
			Application.Current?.Shutdown();
		}

		#endregion

		#region Templates and resources

		/// <summary>
		/// The data template of <paramref name="ownerType"/> keyed <paramref name="key"/> in the
		/// resources of the application.
		/// </summary>
		public static DataTemplate FindDataTemplate(Type ownerType, object key)
		{
			return Application.Current?.TryFindResource(new ComponentResourceKey(ownerType, key)) as DataTemplate;
		}

		/// <summary>
		/// The style of <paramref name="ownerType"/> keyed <paramref name="key"/> in the
		/// resources of the application.
		/// </summary>
		public static Style FindStyle(Type ownerType, object key)
		{
			return Application.Current?.TryFindResource(new ComponentResourceKey(ownerType, key)) as Style;
		}

		/// <summary>
		/// A template of a <typeparamref name="T"/>.
		/// </summary>
		public static DataTemplate CreateTemplate<T>() where T : FrameworkElement
		{
			return new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(T)) };
		}

		/// <summary>
		/// A template of a <typeparamref name="T"/> whose <paramref name="property"/> is bound by
		/// <paramref name="binding"/>.
		/// </summary>
		public static DataTemplate CreateTemplate<T>(DependencyProperty property, BindingBase binding) where T : FrameworkElement
		{
			var factory = new FrameworkElementFactory(typeof(T));
			if (property != null && binding != null)
			{
				factory.SetBinding(property, binding);
			}
			return new DataTemplate { VisualTree = factory };
		}

		/// <summary>
		/// A template of a <typeparamref name="T"/> whose <paramref name="property"/> is bound to
		/// <paramref name="path"/> ("" binds to the data itself).
		/// </summary>
		public static DataTemplate CreateTemplate<T>(DependencyProperty property, string path) where T : FrameworkElement
		{
			return CreateTemplate<T>(property, new Binding(path ?? string.Empty));
		}

		/// <summary>
		/// A template of the data of type <typeparamref name="TData"/> shown by a
		/// <typeparamref name="T"/> whose <paramref name="property"/> is bound to
		/// <paramref name="path"/>.
		/// </summary>
		public static DataTemplate CreateTemplate<TData, T>(DependencyProperty property, string path) where T : FrameworkElement
		{
			DataTemplate template = CreateTemplate<T>(property, path);
			template.DataType = typeof(TData);
			return template;
		}

		/// <summary>
		/// A template of the data of type <typeparamref name="TData"/> shown by a
		/// <typeparamref name="T"/> whose <paramref name="property"/> is bound by
		/// <paramref name="binding"/>.
		/// </summary>
		public static DataTemplate CreateTemplate<TData, T>(DependencyProperty property, BindingBase binding) where T : FrameworkElement
		{
			DataTemplate template = CreateTemplate<T>(property, binding);
			template.DataType = typeof(TData);
			return template;
		}

		/// <summary>
		/// The key of a data template of <paramref name="dataType"/> in
		/// <paramref name="context"/> (such as <see cref="ValueControl.ViewerContext"/>).
		/// </summary>
		public static object TemplateKey(Type dataType, object context)
		{
			return context == null ? new DataTemplateKey(dataType) : new ContextTemplateKey(dataType, context);
		}

		/// <summary>
		/// Adds <paramref name="template"/> to <paramref name="resources"/> as the template of
		/// <paramref name="dataType"/> (else of its data type) in <paramref name="context"/>.
		/// </summary>
		public static void Add(this ResourceDictionary resources, DataTemplate template, object context = null, Type dataType = null)
		{
			ValidationHelper.ValidateNonNullArgument(resources, nameof(resources));
			ValidationHelper.ValidateNonNullArgument(template, nameof(template));
			Type type = dataType ?? template.DataType as Type;
			if (type == null)
			{
				throw new ArgumentException("The template has no data type.", nameof(template));
			}
			resources[TemplateKey(type, context)] = template;
		}

		/// <summary>
		/// Adds a template of the data of type <typeparamref name="TData"/> shown by a
		/// <typeparamref name="T"/> whose <paramref name="property"/> is bound to
		/// <paramref name="path"/>.
		/// </summary>
		public static void AddTemplate<TData, T>(this ResourceDictionary resources, DependencyProperty property, string path) where T : FrameworkElement
		{
			Add(resources, CreateTemplate<TData, T>(property, path));
		}

		/// <summary>
		/// The key of a data template of a type in a context other than the default.
		/// </summary>
		public sealed class ContextTemplateKey : ResourceKey
		{
			public ContextTemplateKey(Type dataType, object context)
			{
				DataType = dataType;
				Context = context;
			}

			public Type DataType { get; }

			public object Context { get; }

			public override System.Reflection.Assembly Assembly => DataType?.Assembly;

			public override bool Equals(object obj) => obj is ContextTemplateKey other && other.DataType == DataType && Equals(other.Context, Context);

			public override int GetHashCode() => HashCode.Combine(DataType, Context);

			public override string ToString() => DataType + " " + Context;
		}

		#endregion
	}
}
