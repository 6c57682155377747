/*
 * Defines three fixed view levels, each pairing an id with a horizontal view angle in radians and
 * a view length, and looks up a localized display name from the id.
 */
using LorsaRa.Common.Collections;

namespace BuildingDesign.EN17037;

public class ViewLevel
{
    static ViewLevel()
    {
        // The angles are given in degrees (14, 28 and 54) and converted to radians. For example,
        // 14 degrees is about 0.244 rad.
        Options = new[]
        {
            new ViewLevel("Minimum", System.Math.PI/180d*14d, 6),
            new ViewLevel("Medium", System.Math.PI/180d*28d, 20),
            new ViewLevel("High", System.Math.PI/180d*54d, 50)
        };
    }

    public ViewLevel(string id, double horizontalViewAngle, double viewLength)
    {
        Id = id;
        HorizontalViewAngle = horizontalViewAngle;
        ViewLength = viewLength;
    }

    public string Id { get; }

    /// <summary>
    /// The resource key is "DaylightRequirement_" plus the id, for example
    /// "DaylightRequirement_Medium".
    /// </summary>
    public string Name => ResourceValue<string>.GetValue("DaylightRequirement_" + Id);

    public double HorizontalViewAngle { get; }

    public double ViewLength { get; }

    public static ViewLevel[] Options { get; }
}
