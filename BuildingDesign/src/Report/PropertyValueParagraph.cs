/*
 * Renders a list of name and value pairs as one centered paragraph of inline runs. The constructor
 * registers the paragraph with the report, and OnFlowDocumentReady then builds runs from Values,
 * styling names with HeaderStyle and values with ValueStyle.
 */
using LorsaRa.UI.WPF.Reports;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BuildingDesign.Report;


public class PropertyValueParagraph : Paragraph, IReportControl
{
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IList<PropertyValuePair>), typeof(PropertyValueParagraph),
        new PropertyMetadata(null));

    /// <summary>
    /// The default header style gives a gray foreground, and the default value style sets a
    /// semi-bold weight. Each default Style object is shared by every paragraph that does not set
    /// its own.
    /// </summary>
    public static readonly DependencyProperty HeaderStyleProperty = DependencyProperty.Register(nameof(HeaderStyle), typeof(Style), typeof(PropertyValueParagraph),
        new PropertyMetadata(
            new Style(typeof(Run)) { Setters = { new Setter(Run.ForegroundProperty, BuildingDesign.Helper.BuildingDesignGray) } }
        ));

    public static readonly DependencyProperty ValueStyleProperty = DependencyProperty.Register(nameof(ValueStyle), typeof(Style), typeof(PropertyValueParagraph),
        new PropertyMetadata(new Style(typeof(Run)) { Setters = {
            new Setter(Run.FontWeightProperty, FontWeights.SemiBold)
        } }));

    public PropertyValueParagraph()
    {
        this.TextAlignment = TextAlignment.Center;
        LorsaRa.UI.WPF.Reports.Report.AddReportControl(this);
        base.Margin = new Thickness(0);
        base.Padding = new Thickness(0);
    }

    public IList<PropertyValuePair> Values
    {
        get => (IList<PropertyValuePair>)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Style HeaderStyle
    {
        get => (Style)GetValue(HeaderStyleProperty);
        set => SetValue(HeaderStyleProperty, value);
    }

    public Style ValueStyle
    {
        get => (Style)GetValue(ValueStyleProperty);
        set => SetValue(ValueStyleProperty, value);
    }


    public void OnFlowDocumentReady()
    {
        if (Values == null) return;
        // Freezing makes the separator brush unmodifiable, which lets WPF use it without change
        // tracking.
        var grayBrush = new SolidColorBrush(new Color { R = 120, G = 120, B = 120, A = 255 });
        grayBrush.Freeze();
        for (var i = 0; i < Values.Count; ++i)
        {
            var p = Values[i];
            // A pair whose name and value are both null, such as PropertyValuePair.NewLine,
            // becomes a LineBreak instead of runs.
            if (p.PropertyName == null && p.Value == null)
            {
                this.Inlines.Add(new LineBreak());
            }
            else
            {
                this.Inlines.Add(new Run(p.PropertyName) { Style = this.HeaderStyle });
                // A null value prints as empty text after its name.
                this.Inlines.Add(new Run((p.Value?.ToString() ?? string.Empty)) { Style = this.ValueStyle });
                // A separator follows an entry only when a named pair comes next. For example, A,
                // B, NewLine, C renders as A | B, then a line break, then C, with no trailing
                // separator.
                if (i < Values.Count-1 && Values[i + 1].PropertyName != null)
                    this.Inlines.Add(new Run(" | ") { Foreground = grayBrush });
            }
        }
    }

    public void OnPageConnected()
    {
    }

    public void OnPageDisconnected()
    {
    }
}
