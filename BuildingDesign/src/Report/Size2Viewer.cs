using LorsaRa.UI.WPF.MVVM;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;

namespace BuildingDesign.Report;

/// <summary>
/// A <see cref="Table"/> derived content control for displaying a <see cref="LorsaRa.Math.LinearAlgebra.Size2"/>.
/// </summary>
public class Size2Viewer : Table
	{
	#region Attached Properties

	/// <summary>
	/// <see cref="DependencyProperty"/> backing the <see cref="Size"/> property.
	/// </summary>
	public static readonly DependencyProperty SizeProperty =
		DependencyProperty.Register(nameof(Size), typeof(LorsaRa.Math.LinearAlgebra.Size2),
			typeof(Size2Viewer), new PropertyMetadata(LorsaRa.Math.LinearAlgebra.Size2.Zero, OnSizeChanged));

	/// <summary>
	/// <see cref="DependencyProperty"/> backing the <see cref="IsEllipse"/> property.
	/// </summary>
	public static readonly DependencyProperty IsEllipseProperty =
		DependencyProperty.Register(nameof(IsEllipse), typeof(bool),
			typeof(Size2Viewer), new PropertyMetadata(false));

	#endregion
	#region Constructors

	/// <summary>
	/// Constructor.
	/// </summary>
	public Size2Viewer()
		{
		Margin = new Thickness(0);

		// Make sure we have a single column
		Columns.Add(new TableColumn());
		}

	#endregion
	#region Data Properties

	/// <summary>
	/// Gets or sets the <see cref="LorsaRa.Math.LinearAlgebra.Size2"/> to display.
	/// </summary>
	public LorsaRa.Math.LinearAlgebra.Size2 Size
		{
		get => (LorsaRa.Math.LinearAlgebra.Size2) GetValue(SizeProperty);
		set => SetValue(SizeProperty, value);
		}

	/// <summary>
	/// Gets or sets whether the <see cref="LorsaRa.Math.LinearAlgebra.Size2"/> is an ellipse.
	/// </summary>
	public bool IsEllipse
		{
		get => (bool) GetValue(IsEllipseProperty);
		set => SetValue(IsEllipseProperty, value);
		}

	#endregion
	#region Methods

	private void RegenerateContent()
		{
		// Get the size
		var size = Size;

		TableRowGroup rowGroup = new ();

		var text = string.Empty;

		LorsaRa.Common.Qualities.IQuality displayQuality;
		// The display unit comes from the size width metadata; with none, it falls back to meters.
		LorsaRa.Common.Helper.GetQualityAndDisplayQuality(LorsaRa.Math.MVVM.Size2ViewModel.WidthIProperty.Metadata,
			null, null, out _, out displayQuality);

		displayQuality ??= LorsaRa.Common.Qualities.SI.Base.Meter;

		// A diameter is shown only for an ellipse with equal sides; for example 2 × 2 gives "Ø 2.0
		// m" and 2 × 3 gives "2.0 x 3.0 m". Values are assumed to be stored in meters.
		if (!IsEllipse || size.Width != size.Height)
			{
			text =
			LorsaRa.Common.Qualities.Helper.Convert(size.Width, LorsaRa.Common.Qualities.SI.Base.Meter, displayQuality).ToString("F1",
				CultureInfo.CurrentCulture) + " x " + LorsaRa.Common.Qualities.Helper.Convert(size.Height, LorsaRa.Common.Qualities.SI.Base.Meter, displayQuality)
				.ToString("F1", CultureInfo.CurrentCulture) + " " + displayQuality.Shortcut;
			}

		else
			text = "Ø " + LorsaRa.Common.Qualities.Helper.Convert(size.Width, LorsaRa.Common.Qualities.SI.Base.Meter, displayQuality).ToString("F1",
				CultureInfo.CurrentCulture) + " " + displayQuality.Shortcut;

		TableRow tr = new ();
		tr.Cells.Add(new TableCell(new Paragraph(new Run(text))));

		rowGroup.Rows.Add(tr);

		// Each call replaces any earlier row groups with the new one.
		RowGroups.Clear();
		RowGroups.Add(rowGroup);
		}
	#endregion
	#region Event Handlers

	private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		// Tell the viewer to regenerate its content
		(d as Size2Viewer)!.RegenerateContent();
		}

	#endregion
	}
