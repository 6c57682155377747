/*
 * List view listing every BindingType enum value as an item, each container using a style looked
 * up per instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LorsaRa.UI.WPF;

namespace BuildingDesign
{
	public class BindingTypesSelector : ListView
	{
		private Style ItemStyle = LorsaRa.UI.WPF.Helper.FindStyle( typeof( BuildingDesignInitialization ), "ListViewItemStyleKey" );

		public BindingTypesSelector()
		{
			ItemsSource = Enum.GetValues( typeof( BindingType ) );
			ItemContainerStyle = ItemStyle;
		}
	}
}
