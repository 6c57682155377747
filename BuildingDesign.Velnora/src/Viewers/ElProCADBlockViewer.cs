using System.Windows;
using System.Windows.Controls;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Shows the ElproCAD block of a luminaire (the name of the block that stands for it in
	/// ElproCAD drawings).
	/// </summary>
	public class ElProCADBlockViewer : ContentControl
	{
		public static readonly DependencyProperty ElproCADBlockProperty = DependencyProperty.Register(nameof(ElproCADBlock), typeof(string), typeof(ElProCADBlockViewer),
			new PropertyMetadata(null, (d, e) => ((ElProCADBlockViewer)d).Content = e.NewValue));

		public string ElproCADBlock
		{
			get => (string)GetValue(ElproCADBlockProperty);
			set => SetValue(ElproCADBlockProperty, value);
		}
	}
}
