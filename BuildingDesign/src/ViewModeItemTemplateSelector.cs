/*
 * Chooses a DataTemplate for each view-mode item by a resource key built from the item's type and
 * Id. It falls back to a shared default template and caches every lookup per key.
 */
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Project.ViewMode;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BuildingDesign
{
	public class ViewModeItemTemplateSelector : DataTemplateSelector
	{
		private Dictionary<ComponentResourceKey, DataTemplate> _templates = new Dictionary<ComponentResourceKey, DataTemplate>();
		public static ViewModeItemTemplateSelector Instance = new ViewModeItemTemplateSelector();
		private static ComponentResourceKey _defaultKey = new ComponentResourceKey(typeof(BuildingDesignInitialization), "ViewModeItemTemplate");

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// Items that are not vector view-mode items get null, which leaves template choice to
			// WPF.
			if (!(item is ViewModeItem<Vector3> vmi))
			{
				return null;
			}
			return GetTemplate(new ComponentResourceKey(item.GetType(), vmi.Id));
		}

		private DataTemplate GetTemplate(ComponentResourceKey key)
		{
			if (_templates.TryGetValue(key, out var result))
			{
				return result;
			}

			// Looks in application resources for a template specific to this item type and Id
			// first.
			result = Application.Current.TryFindResource(key) as DataTemplate;
			if (result == null)
			{
				result = Application.Current.TryFindResource(_defaultKey) as DataTemplate;
			}
			// The result is cached even when both lookups give null, so a missing resource is not
			// searched for again.
			_templates[key] = result;
			return result;
		}
	}
}
