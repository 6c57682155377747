/*
 * Describes one row or column entry of an opening frame as an immutable value paired with a
 * ValueType.
 */
using LorsaRa.Common;

namespace BuildingDesign.Opening
{
    public struct FramePartData
    {
        /// <summary>
        /// Shared default entry with value 1 and Relative type.
        /// </summary>
        public static FramePartData Whole = new FramePartData(1, Opening.ValueType.Relative);

        public FramePartData(double value, ValueType valueType = ValueType.Relative)
        {
            // Checks the value against 0 with GreaterThanOrEqual before any field is set.
            ValidationHelper.ValidateArgument(value, 0, ComparisonOperators.GreaterThanOrEqual, "Value");

            this.Value = value;
            ValueType = valueType;
        }

        public double Value { get; }

        public ValueType ValueType { get; }
    }
}
