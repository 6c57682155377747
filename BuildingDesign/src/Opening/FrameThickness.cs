/*
 * An immutable four-sided frame thickness with value equality and a uniformity check, both using
 * DoubleHelper.Equal on each side.
 */
using LorsaRa.Common;
using System;

namespace BuildingDesign.Opening
{
    public struct FrameThickness : IEquatable<FrameThickness>
    {
        public FrameThickness (double value)
        {
            Left = Top = Right = Bottom = value;
        }

        public FrameThickness(double left, double top, double right, double bottom)
        {
            Left    = left;
            Top     = top;
            Right   = right;
            Bottom  = bottom;
        }

        public double Left { get; }

        public double Top { get; }

        public double Right { get; }

        public double Bottom { get; }

        /// <summary>
        /// True when Top, Right and Bottom each compare equal to Left.
        /// </summary>
        public bool IsUniform => DoubleHelper.Equal(Left, Top) && DoubleHelper.Equal(Left, Right) && DoubleHelper.Equal(Left, Bottom);

        public bool Equals(FrameThickness other)
        {
            return DoubleHelper.Equal(Left, other.Left) && DoubleHelper.Equal(Top, other.Top) && DoubleHelper.Equal(Right, other.Right) && DoubleHelper.Equal(Bottom, other.Bottom);
        }

        public override bool Equals(object obj)
        {
            if (obj is FrameThickness other)
                return Equals(other);
            return false;
        }

        public override int GetHashCode()
        {
            // XOR makes the hash independent of side order, so (1, 2, 3, 4) and (4, 3, 2, 1) hash
            // the same.
            return Left.GetHashCode() ^ Top.GetHashCode() ^ Right.GetHashCode() ^ Bottom.GetHashCode();
        }
    }
}
