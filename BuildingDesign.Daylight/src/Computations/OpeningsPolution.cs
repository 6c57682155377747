/*
 * Maps a scene node's cleanness to daylight pollution factors for horizontal, vertical and slant
 * openings. The three public extension methods check that the node is non-null, read its semantic
 * string, and send "Room" to the indoor tables and "Area" to the outdoor tables; any other
 * semantic throws ArgumentException. Each table lookup casts the Cleanness value to int and uses
 * it directly as an index into a four-entry array, so the enum's numeric order must match the
 * table order.
 */
using System;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using BuildingDesign.Room;

namespace BuildingDesign.Daylight.Computations;

public static class OpeningsPolution
{
    #region Internal

    /// <summary>
    /// Outdoor tables are indexed by the integer value of Cleanness; a value of 2 on an Area node
    /// gives 0.6 horizontal, 0.9 vertical and 0.7 slant.
    /// </summary>
    private static double[] _outerHorizontalPolution = [0.7, 0.7, 0.6, 0.5];
    private static double[] _outerVerticalPolution = [0.95, 0.95, 0.9, 0.85];
    private static double[] _outerSlantPolution = [0.8, 0.8, 0.7, 0.6];
    
    /// <summary>
    /// Indoor tables: the first two entries are always equal. The horizontal and slant factors never
    /// fall below those of the matching outdoor table; the vertical ones for Standard and Dirty do.
    /// The two are multiplied together (OpeningSide.ComputePolutionFactor), so neither has to be the
    /// larger.
    /// </summary>
    private static double[] _innerHorizontalPolution = [0.95, 0.95, 0.9, 0.8];
    private static double[] _innerVerticalPolution = [0.95, 0.95, 0.85, 0.65];
    private static double[] _innerSlantPolution = [0.95, 0.95, 0.9, 0.8];

    #endregion

    /// <summary>
    /// Returns the horizontal factor from the indoor table for a Room node or the outdoor table for
    /// an Area node; the semantic comparison is exact and case-sensitive.
    /// </summary>
    public static double HorizontalPolutionFactor(this ISceneNode<Vector3> node) 
    {
        ValidationHelper.ValidateNonNullArgument(node, nameof(node));
        string semantic = node.Semantic();
        switch (semantic) {
            case "Room": return RoomHorizontalPolutionFactor(node.Cleanness());
            case "Area": return AreaHorizontalPolutionFactor(node.Cleanness());
            default: throw new ArgumentException($"Invalid node semantic: {semantic}.");
        }
    }

    public static double VerticalPolutionFactor(this ISceneNode<Vector3> node)
    {
        ValidationHelper.ValidateNonNullArgument(node, nameof(node));
        string semantic = node.Semantic();
        switch (semantic) {
            case "Room": return RoomVerticalPolutionFactor(node.Cleanness());
            case "Area": return AreaVerticalPolutionFactor(node.Cleanness());
            default: throw new ArgumentException($"Invalid node semantic: {semantic}.");
        }
    }

    public static double SlantPolutionFactor(this ISceneNode<Vector3> node)
    {
        ValidationHelper.ValidateNonNullArgument(node, nameof(node));
        string semantic = node.Semantic();
        switch (semantic) {
            case "Room": return RoomSlantPolutionFactor(node.Cleanness());
            case "Area": return AreaSlantPolutionFactor(node.Cleanness());
            default: throw new ArgumentException($"Invalid node semantic: {semantic}.");
        }
    }

    public static double RoomHorizontalPolutionFactor(Cleanness cleanness) 
    {
        // Any Cleanness whose integer value is outside 0 to 3 throws IndexOutOfRangeException,
        // since nothing checks the bounds before the lookup.
        return _innerHorizontalPolution[(int)cleanness];
    }

    public static double RoomVerticalPolutionFactor(Cleanness cleanness) 
    {
        return _innerVerticalPolution[(int)cleanness];
    }

    public static double RoomSlantPolutionFactor(Cleanness cleanness) 
    {
        return _innerSlantPolution[(int)cleanness];
    }

    /// <summary>
    /// Area lookups follow the same index rules as the Room ones but read the outdoor tables, so
    /// cleanness 3 gives 0.5 here against 0.8 indoors.
    /// </summary>
    public static double AreaHorizontalPolutionFactor(Cleanness cleanness) 
    {
        return _outerHorizontalPolution[(int)cleanness];
    }

    public static double AreaVerticalPolutionFactor(Cleanness cleanness) 
    {
        return _outerVerticalPolution[(int)cleanness];
    }

    public static double AreaSlantPolutionFactor(Cleanness cleanness) 
    {
        return _outerSlantPolution[(int)cleanness];
    }
}
