/*
 * Templated control that only holds an ActionStack in a dependency property so XAML can bind it;
 * all of its display comes from its default style.
 */
using LorsaRa.Common.Actions;
using System.Windows;
using System.Windows.Controls;

namespace BuildingDesign
{
	public class ActionStackViewer : Control
	{
		public static readonly DependencyProperty ActionStackProperty =
			DependencyProperty.Register( "ActionStack", typeof( ActionStack ), typeof( ActionStackViewer ),
				new PropertyMetadata( null ) );

		static ActionStackViewer()
		{
			// Makes WPF look up the theme style keyed to this type instead of the one for the base
			// Control.
			DefaultStyleKeyProperty.OverrideMetadata( typeof( ActionStackViewer ),
				new FrameworkPropertyMetadata( typeof( ActionStackViewer ) ) );
		}

		public ActionStack ActionStack
		{
			get { return (ActionStack)GetValue( ActionStackProperty ); }
			set { SetValue( ActionStackProperty, value ); }
		}
	}
}
