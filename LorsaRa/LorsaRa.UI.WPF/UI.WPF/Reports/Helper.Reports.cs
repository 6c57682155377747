using System.Windows;

namespace LorsaRa.UI.WPF
{
	public static partial class Helper
	{
		/// <summary>
		/// The content of <paramref name="template"/> (an element or a block of a flow document),
		/// whose bindings read <paramref name="dataContext"/>; null without a template.
		/// </summary>
		public static DependencyObject LoadTemplatedContentWithBindings(this DataTemplate template, object dataContext)
		{
			DependencyObject content = template?.LoadContent();
			if (content is FrameworkElement element)
			{
				element.DataContext = dataContext;
			}
			else if (content is FrameworkContentElement contentElement)
			{
				contentElement.DataContext = dataContext;
			}
			return content;
		}
	}
}
