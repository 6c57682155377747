/*
 * An immutable name and value pair that forms one entry of a PropertyValueParagraph.
 */
namespace BuildingDesign.Report;

[System.Diagnostics.DebuggerDisplay("{PropertyName} {Value}")]
public class PropertyValuePair
{
    public PropertyValuePair(string propertyName, object value)
    {
        this.PropertyName = propertyName;
        this.Value = value;
    }

    public string PropertyName { get; private set; }

    public object Value { get; private set; }

    /// <summary>
    /// Both fields being null marks a line break.
    /// </summary>
    public static PropertyValuePair NewLine = new PropertyValuePair(null, null);
}
