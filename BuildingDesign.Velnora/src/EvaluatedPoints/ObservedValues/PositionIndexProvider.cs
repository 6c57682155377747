/*
 * Computes a position index for a light seen from an observer, in two independent ways.
 * PositionIndex moves the light into the observer's frame with a translation and two rotations. It
 * then measures two angles of the resulting direction and feeds them, in degrees, to a closed-form
 * exponential formula. TabularPositionIndex instead rejects out-of-range H_R/T_R pairs with NaN
 * and lazily fills a per-instance dictionary of 620 grid values on first use. It returns the
 * stored value on an exact key hit and otherwise interpolates bilinearly between the four
 * surrounding tenths chosen by Min and Max. The two paths share no state, and deserialization goes
 * through the nested Activator.
 */
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using System;
using System.Collections.Generic;

namespace BuildingDesign.Velnora.EvaluatedPoints.ObservedValues
{
    /// <summary>
    /// Holds both the geometric and the tabular calculation. An instance carries no configuration,
    /// and its only field is the lazily built table, so any two instances return the same results
    /// for the same inputs.
    /// </summary>
    public class PositionIndexProvider : IPositionIndexProvider, ISerializable
    {
        /// <summary>
        /// Factory used on deserialization. It builds a blank instance, which is complete because
        /// the class keeps nothing that has to be restored from the data.
        /// </summary>
        public class Activator : IObjectActivator
        {
            /// <summary>
            /// Reports that this activator cannot populate an existing object, which is consistent
            /// with FillProperties below throwing.
            /// </summary>
            public bool CanFillProperties => false;
            /// <summary>
            /// The incoming data is not read. The table is rebuilt on demand by
            /// EnsurePositionTable, so a fresh instance behaves the same as the one that was
            /// serialized.
            /// </summary>
            public object CreateObject(IDeserializationData data) => new PositionIndexProvider();
            /// <summary>
            /// Throws NotSupportedException on every call, matching CanFillProperties being false.
            /// </summary>
            public void FillProperties(IDeserializationData data, object item) => throw new NotSupportedException();
        }

        /// <summary>
        /// Dictionary key pairing an H_R and a T_R value. It overrides neither Equals nor
        /// GetHashCode, so the dictionary uses the default value-type comparison of both doubles. A
        /// lookup therefore hits only when both fields equal the stored doubles exactly, which is
        /// why Interpolate brackets inputs onto the 0.1 grid with Math.Round before building its
        /// corner keys.
        /// </summary>
        public struct Key
        {
            public double H_R { get; }
            public double T_R { get; }
            public Key(double h_r, double t_r)
            {
                H_R = h_r;
                T_R = t_r;
            }
        }

        /// <summary>
        /// Null until the first TabularPositionIndex call that passes the range checks.
        /// EnsurePositionTable then fills it once with 620 entries: H_R from 0.0 to 1.9 and T_R
        /// from 0 to 3, both in steps of 0.1 (20 × 31). Nothing in the class modifies it
        /// afterwards.
        /// </summary>
        private Dictionary<Key, double> _positionTable = null;

        #region IPositionIndexProvider

        /// <summary>
        /// Translates the light by the negated observer position so the observer sits at the
        /// origin, then rotates by the negated look angles. This leaves lightPosition as the
        /// observer-relative direction toward the light, which GuthFactor measures. With the
        /// observer at the origin and a look angle of (0, 0), all three transforms are identities
        /// and the angles come straight from the given light position.
        /// </summary>
        public double PositionIndex(Vector3 observerPosition, Vector3 lightPosition, Vector2 lookAngle)
        {
            //create fist and second person view matix:
            MatrixD3 fspViewMatrix = MatrixD3.Translation(-observerPosition);
            // lookAngle.X1 is undone by a rotation about E2 and lookAngle.X2 by a rotation about
            // E3. Both angles are negated so that the point turns opposite to the view direction
            // and ends up expressed relative to it.
            MatrixD3 fplViewMatrix1 = MatrixD3.Rotation(Vector3.E2, -lookAngle.X1, Vector3.Zero);
            MatrixD3 fplViewMatrix2 = MatrixD3.Rotation(Vector3.E3, -lookAngle.X2, Vector3.Zero);

            //transform ligth position to first/second-person view:
            fspViewMatrix.TransformPoint(ref lightPosition);
            // Order matters here. The translation comes first so the rotations act on the
            // observer-relative vector, and the E2 rotation precedes the E3 one. Swapping the
            // rotations changes the result whenever both angles are nonzero, because rotations
            // about different axes do not commute.
            fplViewMatrix1.TransformPoint(ref lightPosition);
            fplViewMatrix2.TransformPoint(ref lightPosition);

            // The transformed point is treated as a direction from the observer. Outside the
            // half-space GuthFactor accepts, the caller receives double.MaxValue rather than NaN
            // or a formula value.
            return GuthFactor(lightPosition);
        }

        #endregion

        #region ISerializable

        /// <summary>
        /// Writes nothing. The table is rebuilt from constants on demand, and
        /// Activator.CreateObject builds an instance without reading any data, so no state needs to
        /// be persisted.
        /// </summary>
        public void Serialize(ISerializationData data)
        {
            
        }

        #endregion

        #region Guth

        /// <summary>
        /// Table-based alternative to PositionIndex; it does not use the geometric path. Inputs
        /// outside the covered region give NaN, an exact grid pair returns its stored value, and
        /// any other pair is interpolated. For example, (0.2, 1.0) returns 2.75 directly, while
        /// (0.23, 1.07) interpolates to 2.98.
        /// </summary>
        public double TabularPositionIndex(double H_R, double T_R)
        {
            //https://en.wikipedia.org/wiki/Guth_position_index#/media/File:Table-position-index-Guth.png
            if (H_R < 0 || H_R > 1.9) //ref. height H
                return double.NaN;
            // Both bounds are inclusive, so H_R = 1.9 and T_R = 3 pass. Together with the previous
            // check, this keeps inputs inside the rectangle the table spans.
            if (T_R < 0 || T_R > 3) //Lateral Offset T
                return double.NaN;
            // Cuts a corner out of the rectangle. At the top H_R value, any T_R up to and
            // including 0.8 is reported as NaN even though the table holds entries there; for
            // example, (1.9, 0.5) gives NaN rather than the stored 17.0.
            if (H_R >= 1.9 && T_R <= 0.8)
                return double.NaN;
            // Same idea for H_R of 1.8 or more combined with T_R of 0.3 or less: (1.8, 0.2) yields
            // NaN instead of the stored 17.3. A pair such as (1.84, 0.4) passes because its T_R
            // exceeds 0.3.
            if (H_R >= 1.8 && T_R <= 0.3)
                return double.NaN;

            // The table must exist before FindInTable runs, because neither FindInTable nor
            // Interpolate checks it for null. Placing the call after the guards means rejected
            // inputs never trigger the build.
            EnsurePositionTable();

            return FindInTable(H_R, T_R);
        }

        /// <summary>
        /// Builds the lookup grid on the first call and returns immediately on every later one.
        /// Entries are added in blocks, one block per T_R step from 0 to 3, and each block runs H_R
        /// from 0.0 to 1.9. Dictionary.Add throws on a duplicate key, so an accidentally repeated
        /// row fails on the first call rather than silently overwriting.
        /// </summary>
        private void EnsurePositionTable()
        {
            // Once built, the table is reused for every later call on this instance.
            if (_positionTable != null)
                return;

            // The capacity of 620 equals the entry count (20 H_R steps times 31 T_R steps), so the
            // dictionary does not have to grow while it is filled.
            _positionTable = new Dictionary<Key, double>(620);

            // First block, T_R = 0. Here the stored value rises from 1 at H_R = 0.0 to 19.2 at H_R
            // = 1.9.
            _positionTable.Add(new Key(0.0, 0), 1);
            _positionTable.Add(new Key(0.1, 0), 1.26);
            _positionTable.Add(new Key(0.2, 0), 1.53);
            _positionTable.Add(new Key(0.3, 0), 1.9);
            _positionTable.Add(new Key(0.4, 0), 2.35);
            _positionTable.Add(new Key(0.5, 0), 2.86);
            _positionTable.Add(new Key(0.6, 0), 3.5);
            _positionTable.Add(new Key(0.7, 0), 4.2);
            _positionTable.Add(new Key(0.8, 0), 5);
            _positionTable.Add(new Key(0.9, 0), 6);
            _positionTable.Add(new Key(1.0, 0), 7);
            _positionTable.Add(new Key(1.1, 0), 8.1);
            _positionTable.Add(new Key(1.2, 0), 9.25);
            _positionTable.Add(new Key(1.3, 0), 10.35);
            _positionTable.Add(new Key(1.4, 0), 11.7);
            _positionTable.Add(new Key(1.5, 0), 13.15);
            _positionTable.Add(new Key(1.6, 0), 14.7);
            _positionTable.Add(new Key(1.7, 0), 16.2);
            _positionTable.Add(new Key(1.8, 0), 17.7);
            _positionTable.Add(new Key(1.9, 0), 19.2);
            // Second block, T_R = 0.1. Every block must contain all 20 H_R steps, because
            // Interpolate reads its four corner keys with the indexer, and a missing key throws
            // KeyNotFoundException.
            _positionTable.Add(new Key(0.0, 0.1), 1.05);
            _positionTable.Add(new Key(0.1, 0.1), 1.22);
            _positionTable.Add(new Key(0.2, 0.1), 1.46);
            _positionTable.Add(new Key(0.3, 0.1), 1.8);
            _positionTable.Add(new Key(0.4, 0.1), 2.20);
            _positionTable.Add(new Key(0.5, 0.1), 2.75);
            _positionTable.Add(new Key(0.6, 0.1), 3.4);
            _positionTable.Add(new Key(0.7, 0.1), 4.1);
            _positionTable.Add(new Key(0.8, 0.1), 4.8);
            _positionTable.Add(new Key(0.9, 0.1), 5.8);
            _positionTable.Add(new Key(1.0, 0.1), 6.8);
            _positionTable.Add(new Key(1.1, 0.1), 8.0);
            _positionTable.Add(new Key(1.2, 0.1), 9.1);
            _positionTable.Add(new Key(1.3, 0.1), 10.3);
            _positionTable.Add(new Key(1.4, 0.1), 11.6);
            _positionTable.Add(new Key(1.5, 0.1), 13.0);
            _positionTable.Add(new Key(1.6, 0.1), 14.6);
            _positionTable.Add(new Key(1.7, 0.1), 16.1);
            _positionTable.Add(new Key(1.8, 0.1), 17.5);
            _positionTable.Add(new Key(1.9, 0.1), 19.0);
            _positionTable.Add(new Key(0.0, 0.2), 1.12);
            _positionTable.Add(new Key(0.1, 0.2), 1.30);
            _positionTable.Add(new Key(0.2, 0.2), 1.50);
            _positionTable.Add(new Key(0.3, 0.2), 1.80);
            _positionTable.Add(new Key(0.4, 0.2), 2.20);
            _positionTable.Add(new Key(0.5, 0.2), 2.66);
            _positionTable.Add(new Key(0.6, 0.2), 3.18);
            _positionTable.Add(new Key(0.7, 0.2), 3.88);
            _positionTable.Add(new Key(0.8, 0.2), 4.6);
            _positionTable.Add(new Key(0.9, 0.2), 5.5);
            _positionTable.Add(new Key(1.0, 0.2), 6.5);
            _positionTable.Add(new Key(1.1, 0.2), 7.6);
            _positionTable.Add(new Key(1.2, 0.2), 8.75);
            _positionTable.Add(new Key(1.3, 0.2), 9.85);
            _positionTable.Add(new Key(1.4, 0.2), 11.2);
            _positionTable.Add(new Key(1.5, 0.2), 12.7);
            _positionTable.Add(new Key(1.6, 0.2), 14.0);
            _positionTable.Add(new Key(1.7, 0.2), 15.7);
            _positionTable.Add(new Key(1.8, 0.2), 17.3);
            _positionTable.Add(new Key(1.9, 0.2), 18.8);
            _positionTable.Add(new Key(0.0, 0.3), 1.22);
            _positionTable.Add(new Key(0.1, 0.3), 1.38);
            _positionTable.Add(new Key(0.2, 0.3), 1.60);
            _positionTable.Add(new Key(0.3, 0.3), 1.87);
            _positionTable.Add(new Key(0.4, 0.3), 2.25);
            _positionTable.Add(new Key(0.5, 0.3), 2.70);
            _positionTable.Add(new Key(0.6, 0.3), 3.25);
            _positionTable.Add(new Key(0.7, 0.3), 3.90);
            _positionTable.Add(new Key(0.8, 0.3), 4.6);
            _positionTable.Add(new Key(0.9, 0.3), 5.45);
            _positionTable.Add(new Key(1.0, 0.3), 6.45);
            _positionTable.Add(new Key(1.1, 0.3), 7.40);
            _positionTable.Add(new Key(1.2, 0.3), 8.40);
            _positionTable.Add(new Key(1.3, 0.3), 9.50);
            _positionTable.Add(new Key(1.4, 0.3), 10.85);
            _positionTable.Add(new Key(1.5, 0.3), 12.10);
            _positionTable.Add(new Key(1.6, 0.3), 13.70);
            _positionTable.Add(new Key(1.7, 0.3), 15.0);
            _positionTable.Add(new Key(1.8, 0.3), 16.4);
            _positionTable.Add(new Key(1.9, 0.3), 17.8);
            _positionTable.Add(new Key(0.0, 0.4), 1.32);
            _positionTable.Add(new Key(0.1, 0.4), 1.47);
            _positionTable.Add(new Key(0.2, 0.4), 1.70);
            _positionTable.Add(new Key(0.3, 0.4), 1.96);
            _positionTable.Add(new Key(0.4, 0.4), 2.35);
            _positionTable.Add(new Key(0.5, 0.4), 2.8);
            _positionTable.Add(new Key(0.6, 0.4), 3.3);
            _positionTable.Add(new Key(0.7, 0.4), 3.90);
            _positionTable.Add(new Key(0.8, 0.4), 4.6);
            _positionTable.Add(new Key(0.9, 0.4), 5.4);
            _positionTable.Add(new Key(1.0, 0.4), 6.40);
            _positionTable.Add(new Key(1.1, 0.4), 7.30);
            _positionTable.Add(new Key(1.2, 0.4), 8.30);
            _positionTable.Add(new Key(1.3, 0.4), 9.40);
            _positionTable.Add(new Key(1.4, 0.4), 10.6);
            _positionTable.Add(new Key(1.5, 0.4), 11.9);
            _positionTable.Add(new Key(1.6, 0.4), 13.2);
            _positionTable.Add(new Key(1.7, 0.4), 14.6);
            _positionTable.Add(new Key(1.8, 0.4), 16.0);
            _positionTable.Add(new Key(1.9, 0.4), 17.4);
            _positionTable.Add(new Key(0.0, 0.5), 1.43);
            _positionTable.Add(new Key(0.1, 0.5), 1.6);
            _positionTable.Add(new Key(0.2, 0.5), 1.82);
            _positionTable.Add(new Key(0.3, 0.5), 2.1);
            _positionTable.Add(new Key(0.4, 0.5), 2.48);
            _positionTable.Add(new Key(0.5, 0.5), 2.91);
            _positionTable.Add(new Key(0.6, 0.5), 3.4);
            _positionTable.Add(new Key(0.7, 0.5), 3.98);
            _positionTable.Add(new Key(0.8, 0.5), 4.7);
            _positionTable.Add(new Key(0.9, 0.5), 5.5);
            _positionTable.Add(new Key(1.0, 0.5), 6.40);
            _positionTable.Add(new Key(1.1, 0.5), 7.30);
            _positionTable.Add(new Key(1.2, 0.5), 8.30);
            _positionTable.Add(new Key(1.3, 0.5), 9.40);
            _positionTable.Add(new Key(1.4, 0.5), 10.5);
            _positionTable.Add(new Key(1.5, 0.5), 11.75);
            _positionTable.Add(new Key(1.6, 0.5), 13.0);
            _positionTable.Add(new Key(1.7, 0.5), 14.4);
            _positionTable.Add(new Key(1.8, 0.5), 15.7);
            _positionTable.Add(new Key(1.9, 0.5), 17.0);
            _positionTable.Add(new Key(0.0, 0.6), 1.55);
            _positionTable.Add(new Key(0.1, 0.6), 1.72);
            _positionTable.Add(new Key(0.2, 0.6), 1.98);
            _positionTable.Add(new Key(0.3, 0.6), 2.3);
            _positionTable.Add(new Key(0.4, 0.6), 2.65);
            _positionTable.Add(new Key(0.5, 0.6), 3.10);
            _positionTable.Add(new Key(0.6, 0.6), 3.6);
            _positionTable.Add(new Key(0.7, 0.6), 4.10);
            _positionTable.Add(new Key(0.8, 0.6), 4.8);
            _positionTable.Add(new Key(0.9, 0.6), 5.5);
            _positionTable.Add(new Key(1.0, 0.6), 6.40);
            _positionTable.Add(new Key(1.1, 0.6), 7.35);
            _positionTable.Add(new Key(1.2, 0.6), 8.40);
            _positionTable.Add(new Key(1.3, 0.6), 9.40);
            _positionTable.Add(new Key(1.4, 0.6), 10.5);
            _positionTable.Add(new Key(1.5, 0.6), 11.7);
            _positionTable.Add(new Key(1.6, 0.6), 13.0);
            _positionTable.Add(new Key(1.7, 0.6), 14.1);
            _positionTable.Add(new Key(1.8, 0.6), 15.4);
            _positionTable.Add(new Key(1.9, 0.6), 16.7);
            _positionTable.Add(new Key(0.0, 0.7), 1.70);
            _positionTable.Add(new Key(0.1, 0.7), 1.88);
            _positionTable.Add(new Key(0.2, 0.7), 2.12);
            _positionTable.Add(new Key(0.3, 0.7), 2.48);
            _positionTable.Add(new Key(0.4, 0.7), 2.87);
            _positionTable.Add(new Key(0.5, 0.7), 3.3);
            _positionTable.Add(new Key(0.6, 0.7), 3.78);
            _positionTable.Add(new Key(0.7, 0.7), 4.3);
            _positionTable.Add(new Key(0.8, 0.7), 4.88);
            _positionTable.Add(new Key(0.9, 0.7), 5.6);
            _positionTable.Add(new Key(1.0, 0.7), 6.50);
            _positionTable.Add(new Key(1.1, 0.7), 7.40);
            _positionTable.Add(new Key(1.2, 0.7), 8.500);
            _positionTable.Add(new Key(1.3, 0.7), 9.500);
            _positionTable.Add(new Key(1.4, 0.7), 10.50);
            _positionTable.Add(new Key(1.5, 0.7), 11.7);
            _positionTable.Add(new Key(1.6, 0.7), 12.85);
            _positionTable.Add(new Key(1.7, 0.7), 14);
            _positionTable.Add(new Key(1.8, 0.7), 15.2);
            _positionTable.Add(new Key(1.9, 0.7), 16.4);
            _positionTable.Add(new Key(0.0, 0.8), 1.82);
            _positionTable.Add(new Key(0.1, 0.8), 2.0);
            _positionTable.Add(new Key(0.2, 0.8), 2.32);
            _positionTable.Add(new Key(0.3, 0.8), 2.7);
            _positionTable.Add(new Key(0.4, 0.8), 3.08);
            _positionTable.Add(new Key(0.5, 0.8), 3.5);
            _positionTable.Add(new Key(0.6, 0.8), 3.92);
            _positionTable.Add(new Key(0.7, 0.8), 4.5);
            _positionTable.Add(new Key(0.8, 0.8), 5.10);
            _positionTable.Add(new Key(0.9, 0.8), 5.75);
            _positionTable.Add(new Key(1.0, 0.8), 6.60);
            _positionTable.Add(new Key(1.1, 0.8), 7.50);
            _positionTable.Add(new Key(1.2, 0.8), 8.60);
            _positionTable.Add(new Key(1.3, 0.8), 9.50);
            _positionTable.Add(new Key(1.4, 0.8), 10.6);
            _positionTable.Add(new Key(1.5, 0.8), 11.75);
            _positionTable.Add(new Key(1.6, 0.8), 12.80);
            _positionTable.Add(new Key(1.7, 0.8), 14);
            _positionTable.Add(new Key(1.8, 0.8), 15.10);
            // This entry, like the others with H_R = 1.9 and T_R up to 0.8, is never returned as
            // an exact hit because TabularPositionIndex rejects those pairs first. Interpolate
            // still reads it as a corner: (1.84, 0.84) passes the guards and brackets to H_R
            // 1.8–1.9 and T_R 0.8–0.9, which includes (1.9, 0.8).
            _positionTable.Add(new Key(1.9, 0.8), 16.20);
            _positionTable.Add(new Key(0.0, 0.9), 1.95);
            _positionTable.Add(new Key(0.1, 0.9), 2.2);
            _positionTable.Add(new Key(0.2, 0.9), 2.54);
            _positionTable.Add(new Key(0.3, 0.9), 2.90);
            _positionTable.Add(new Key(0.4, 0.9), 3.30);
            _positionTable.Add(new Key(0.5, 0.9), 3.7);
            _positionTable.Add(new Key(0.6, 0.9), 4.20);
            _positionTable.Add(new Key(0.7, 0.9), 4.75);
            _positionTable.Add(new Key(0.8, 0.9), 5.3);
            _positionTable.Add(new Key(0.9, 0.9), 6.00);
            _positionTable.Add(new Key(1.0, 0.9), 6.75);
            _positionTable.Add(new Key(1.1, 0.9), 7.70);
            _positionTable.Add(new Key(1.2, 0.9), 8.70);
            _positionTable.Add(new Key(1.3, 0.9), 9.65);
            _positionTable.Add(new Key(1.4, 0.9), 10.75);
            _positionTable.Add(new Key(1.5, 0.9), 11.8);
            _positionTable.Add(new Key(1.6, 0.9), 12.90);
            _positionTable.Add(new Key(1.7, 0.9), 14);
            _positionTable.Add(new Key(1.8, 0.9), 15.00);
            // From this block up to T_R = 3, every H_R = 1.9 entry is 16.
            _positionTable.Add(new Key(1.9, 0.9), 16);
            _positionTable.Add(new Key(0.0, 1.0), 2.11);
            _positionTable.Add(new Key(0.1, 1.0), 2.4);
            _positionTable.Add(new Key(0.2, 1.0), 2.75);
            _positionTable.Add(new Key(0.3, 1.0), 3.1);
            _positionTable.Add(new Key(0.4, 1.0), 3.50);
            _positionTable.Add(new Key(0.5, 1.0), 3.91);
            _positionTable.Add(new Key(0.6, 1.0), 4.40);
            _positionTable.Add(new Key(0.7, 1.0), 5.0);
            _positionTable.Add(new Key(0.8, 1.0), 5.6);
            _positionTable.Add(new Key(0.9, 1.0), 6.20);
            _positionTable.Add(new Key(1.0, 1.0), 7);
            _positionTable.Add(new Key(1.1, 1.0), 7.9);
            _positionTable.Add(new Key(1.2, 1.0), 8.8);
            _positionTable.Add(new Key(1.3, 1.0), 9.75);
            _positionTable.Add(new Key(1.4, 1.0), 10.8);
            _positionTable.Add(new Key(1.5, 1.0), 11.9);
            _positionTable.Add(new Key(1.6, 1.0), 12.95);
            _positionTable.Add(new Key(1.7, 1.0), 14);
            _positionTable.Add(new Key(1.8, 1.0), 15);
            _positionTable.Add(new Key(1.9, 1.0), 16);
            _positionTable.Add(new Key(0.0, 1.1), 2.3);
            _positionTable.Add(new Key(0.1, 1.1), 2.55);
            _positionTable.Add(new Key(0.2, 1.1), 2.92);
            _positionTable.Add(new Key(0.3, 1.1), 3.30);
            _positionTable.Add(new Key(0.4, 1.1), 3.72);
            _positionTable.Add(new Key(0.5, 1.1), 4.2);
            _positionTable.Add(new Key(0.6, 1.1), 4.7);
            _positionTable.Add(new Key(0.7, 1.1), 5.25);
            _positionTable.Add(new Key(0.8, 1.1), 5.80);
            _positionTable.Add(new Key(0.9, 1.1), 6.55);
            _positionTable.Add(new Key(1.0, 1.1), 7.2);
            _positionTable.Add(new Key(1.1, 1.1), 8.15);
            _positionTable.Add(new Key(1.2, 1.1), 9.0);
            _positionTable.Add(new Key(1.3, 1.1), 9.90);
            _positionTable.Add(new Key(1.4, 1.1), 10.95);
            _positionTable.Add(new Key(1.5, 1.1), 12);
            _positionTable.Add(new Key(1.6, 1.1), 13);
            _positionTable.Add(new Key(1.7, 1.1), 14);
            _positionTable.Add(new Key(1.8, 1.1), 15);
            _positionTable.Add(new Key(1.9, 1.1), 16);
            _positionTable.Add(new Key(0.0, 1.2), 2.4);
            _positionTable.Add(new Key(0.1, 1.2), 2.75);
            _positionTable.Add(new Key(0.2, 1.2), 3.12);
            _positionTable.Add(new Key(0.3, 1.2), 3.50);
            _positionTable.Add(new Key(0.4, 1.2), 3.90);
            _positionTable.Add(new Key(0.5, 1.2), 4.35);
            _positionTable.Add(new Key(0.6, 1.2), 4.85);
            _positionTable.Add(new Key(0.7, 1.2), 5.5);
            _positionTable.Add(new Key(0.8, 1.2), 6.05);
            _positionTable.Add(new Key(0.9, 1.2), 6.70);
            _positionTable.Add(new Key(1.0, 1.2), 7.5);
            _positionTable.Add(new Key(1.1, 1.2), 8.3);
            _positionTable.Add(new Key(1.2, 1.2), 9.2);
            _positionTable.Add(new Key(1.3, 1.2), 10);
            _positionTable.Add(new Key(1.4, 1.2), 11.02);
            _positionTable.Add(new Key(1.5, 1.2), 12.1);
            _positionTable.Add(new Key(1.6, 1.2), 13.1);
            _positionTable.Add(new Key(1.7, 1.2), 14);
            _positionTable.Add(new Key(1.8, 1.2), 15);
            _positionTable.Add(new Key(1.9, 1.2), 16);
            _positionTable.Add(new Key(0.0, 1.3), 2.55);
            _positionTable.Add(new Key(0.1, 1.3), 2.95);
            _positionTable.Add(new Key(0.2, 1.3), 3.30);
            _positionTable.Add(new Key(0.3, 1.3), 3.70);
            _positionTable.Add(new Key(0.4, 1.3), 4.20);
            _positionTable.Add(new Key(0.5, 1.3), 4.65);
            _positionTable.Add(new Key(0.6, 1.3), 5.20);
            _positionTable.Add(new Key(0.7, 1.3), 5.70);
            _positionTable.Add(new Key(0.8, 1.3), 6.30);
            _positionTable.Add(new Key(0.9, 1.3), 7);
            _positionTable.Add(new Key(1.0, 1.3), 7.7);
            _positionTable.Add(new Key(1.1, 1.3), 8.55);
            _positionTable.Add(new Key(1.2, 1.3), 9.35);
            _positionTable.Add(new Key(1.3, 1.3), 10.2);
            _positionTable.Add(new Key(1.4, 1.3), 11.2);
            _positionTable.Add(new Key(1.5, 1.3), 12.25);
            _positionTable.Add(new Key(1.6, 1.3), 13.20);
            _positionTable.Add(new Key(1.7, 1.3), 14);
            _positionTable.Add(new Key(1.8, 1.3), 15);
            _positionTable.Add(new Key(1.9, 1.3), 16);
            _positionTable.Add(new Key(0.0, 1.4), 2.7);
            _positionTable.Add(new Key(0.1, 1.4), 3.1);
            _positionTable.Add(new Key(0.2, 1.4), 3.50);
            _positionTable.Add(new Key(0.3, 1.4), 3.90);
            _positionTable.Add(new Key(0.4, 1.4), 4.35);
            _positionTable.Add(new Key(0.5, 1.4), 4.85);
            _positionTable.Add(new Key(0.6, 1.4), 5.35);
            _positionTable.Add(new Key(0.7, 1.4), 5.85);
            _positionTable.Add(new Key(0.8, 1.4), 6.50);
            _positionTable.Add(new Key(0.9, 1.4), 7.25);
            _positionTable.Add(new Key(1.0, 1.4), 8);
            _positionTable.Add(new Key(1.1, 1.4), 8.7);
            _positionTable.Add(new Key(1.2, 1.4), 9.50);
            _positionTable.Add(new Key(1.3, 1.4), 10.40);
            _positionTable.Add(new Key(1.4, 1.4), 11.40);
            _positionTable.Add(new Key(1.5, 1.4), 12.40);
            _positionTable.Add(new Key(1.6, 1.4), 13.25);
            _positionTable.Add(new Key(1.7, 1.4), 14.05);
            _positionTable.Add(new Key(1.8, 1.4), 15);
            _positionTable.Add(new Key(1.9, 1.4), 16);
            _positionTable.Add(new Key(0.0, 1.5), 2.85);
            _positionTable.Add(new Key(0.1, 1.5), 3.15);
            _positionTable.Add(new Key(0.2, 1.5), 3.65);
            _positionTable.Add(new Key(0.3, 1.5), 4.10);
            _positionTable.Add(new Key(0.4, 1.5), 4.55);
            _positionTable.Add(new Key(0.5, 1.5), 5.0);
            _positionTable.Add(new Key(0.6, 1.5), 5.50);
            _positionTable.Add(new Key(0.7, 1.5), 6.20);
            _positionTable.Add(new Key(0.8, 1.5), 6.80);
            _positionTable.Add(new Key(0.9, 1.5), 7.50);
            _positionTable.Add(new Key(1.0, 1.5), 8.2);
            _positionTable.Add(new Key(1.1, 1.5), 8.85);
            _positionTable.Add(new Key(1.2, 1.5), 9.70);
            _positionTable.Add(new Key(1.3, 1.5), 10.55);
            _positionTable.Add(new Key(1.4, 1.5), 11.5);
            _positionTable.Add(new Key(1.5, 1.5), 12.5);
            _positionTable.Add(new Key(1.6, 1.5), 13.3);
            _positionTable.Add(new Key(1.7, 1.5), 14.05);
            _positionTable.Add(new Key(1.8, 1.5), 15.02);
            _positionTable.Add(new Key(1.9, 1.5), 16);
            _positionTable.Add(new Key(0.0, 1.6), 2.95);
            _positionTable.Add(new Key(0.1, 1.6), 3.40);
            _positionTable.Add(new Key(0.2, 1.6), 3.8);
            _positionTable.Add(new Key(0.3, 1.6), 4.25);
            _positionTable.Add(new Key(0.4, 1.6), 4.75);
            _positionTable.Add(new Key(0.5, 1.6), 5.20);
            _positionTable.Add(new Key(0.6, 1.6), 5.75);
            _positionTable.Add(new Key(0.7, 1.6), 6.30);
            _positionTable.Add(new Key(0.8, 1.6), 7.0);
            _positionTable.Add(new Key(0.9, 1.6), 7.65);
            _positionTable.Add(new Key(1.0, 1.6), 8.40);
            _positionTable.Add(new Key(1.1, 1.6), 9);
            _positionTable.Add(new Key(1.2, 1.6), 9.80);
            _positionTable.Add(new Key(1.3, 1.6), 10.80);
            _positionTable.Add(new Key(1.4, 1.6), 11.75);
            _positionTable.Add(new Key(1.5, 1.6), 12.60);
            _positionTable.Add(new Key(1.6, 1.6), 13.40);
            _positionTable.Add(new Key(1.7, 1.6), 14.20);
            _positionTable.Add(new Key(1.8, 1.6), 15.05);
            _positionTable.Add(new Key(1.9, 1.6), 16);
            _positionTable.Add(new Key(0.0, 1.7), 3.10);
            _positionTable.Add(new Key(0.1, 1.7), 3.55);
            _positionTable.Add(new Key(0.2, 1.7), 4);
            _positionTable.Add(new Key(0.3, 1.7), 4.50);
            _positionTable.Add(new Key(0.4, 1.7), 4.90);
            _positionTable.Add(new Key(0.5, 1.7), 5.40);
            _positionTable.Add(new Key(0.6, 1.7), 5.95);
            _positionTable.Add(new Key(0.7, 1.7), 6.50);
            _positionTable.Add(new Key(0.8, 1.7), 7.20);
            _positionTable.Add(new Key(0.9, 1.7), 7.80);
            _positionTable.Add(new Key(1.0, 1.7), 8.50);
            _positionTable.Add(new Key(1.1, 1.7), 9.20);
            _positionTable.Add(new Key(1.2, 1.7), 10);
            _positionTable.Add(new Key(1.3, 1.7), 10.85);
            _positionTable.Add(new Key(1.4, 1.7), 11.85);
            _positionTable.Add(new Key(1.5, 1.7), 12.75);
            _positionTable.Add(new Key(1.6, 1.7), 13.45);
            _positionTable.Add(new Key(1.7, 1.7), 14.2);
            _positionTable.Add(new Key(1.8, 1.7), 15.1);
            _positionTable.Add(new Key(1.9, 1.7), 16);
            _positionTable.Add(new Key(0.0, 1.8), 3.25);
            _positionTable.Add(new Key(0.1, 1.8), 3.7);
            _positionTable.Add(new Key(0.2, 1.8), 4.2);
            _positionTable.Add(new Key(0.3, 1.8), 4.65);
            _positionTable.Add(new Key(0.4, 1.8), 5.1);
            _positionTable.Add(new Key(0.5, 1.8), 5.60);
            _positionTable.Add(new Key(0.6, 1.8), 6.1);
            _positionTable.Add(new Key(0.7, 1.8), 6.75);
            _positionTable.Add(new Key(0.8, 1.8), 7.4);
            _positionTable.Add(new Key(0.9, 1.8), 8);
            _positionTable.Add(new Key(1.0, 1.8), 8.65);
            _positionTable.Add(new Key(1.1, 1.8), 9.35);
            _positionTable.Add(new Key(1.2, 1.8), 10.10);
            _positionTable.Add(new Key(1.3, 1.8), 11);
            _positionTable.Add(new Key(1.4, 1.8), 11.9);
            _positionTable.Add(new Key(1.5, 1.8), 12.8);
            _positionTable.Add(new Key(1.6, 1.8), 13.5);
            _positionTable.Add(new Key(1.7, 1.8), 14.2);
            _positionTable.Add(new Key(1.8, 1.8), 15.1);
            _positionTable.Add(new Key(1.9, 1.8), 16);
            _positionTable.Add(new Key(0.0, 1.9), 3.43);
            _positionTable.Add(new Key(0.1, 1.9), 3.86);
            _positionTable.Add(new Key(0.2, 1.9), 4.3);
            _positionTable.Add(new Key(0.3, 1.9), 4.75);
            _positionTable.Add(new Key(0.4, 1.9), 5.2);
            _positionTable.Add(new Key(0.5, 1.9), 5.70);
            _positionTable.Add(new Key(0.6, 1.9), 6.30);
            _positionTable.Add(new Key(0.7, 1.9), 6.90);
            _positionTable.Add(new Key(0.8, 1.9), 7.5);
            _positionTable.Add(new Key(0.9, 1.9), 8.17);
            _positionTable.Add(new Key(1.0, 1.9), 8.8);
            _positionTable.Add(new Key(1.1, 1.9), 9.50);
            _positionTable.Add(new Key(1.2, 1.9), 10.20);
            _positionTable.Add(new Key(1.3, 1.9), 11);
            _positionTable.Add(new Key(1.4, 1.9), 12);
            _positionTable.Add(new Key(1.5, 1.9), 12.82);
            _positionTable.Add(new Key(1.6, 1.9), 13.55);
            _positionTable.Add(new Key(1.7, 1.9), 14.2);
            _positionTable.Add(new Key(1.8, 1.9), 15.1);
            _positionTable.Add(new Key(1.9, 1.9), 16);
            _positionTable.Add(new Key(0.0, 2.0), 3.5);
            _positionTable.Add(new Key(0.1, 2.0), 4);
            _positionTable.Add(new Key(0.2, 2.0), 4.50);
            _positionTable.Add(new Key(0.3, 2.0), 4.90);
            _positionTable.Add(new Key(0.4, 2.0), 5.35);
            _positionTable.Add(new Key(0.5, 2.0), 5.8);
            _positionTable.Add(new Key(0.6, 2.0), 6.40);
            _positionTable.Add(new Key(0.7, 2.0), 7.10);
            _positionTable.Add(new Key(0.8, 2.0), 7.7);
            _positionTable.Add(new Key(0.9, 2.0), 8.3);
            _positionTable.Add(new Key(1.0, 2.0), 8.9);
            _positionTable.Add(new Key(1.1, 2.0), 9.6);
            _positionTable.Add(new Key(1.2, 2.0), 10.40);
            _positionTable.Add(new Key(1.3, 2.0), 11.10);
            _positionTable.Add(new Key(1.4, 2.0), 12.00);
            _positionTable.Add(new Key(1.5, 2.0), 12.85);
            _positionTable.Add(new Key(1.6, 2.0), 13.60);
            _positionTable.Add(new Key(1.7, 2.0), 14.30);
            _positionTable.Add(new Key(1.8, 2.0), 15.10);
            _positionTable.Add(new Key(1.9, 2.0), 16);
            _positionTable.Add(new Key(0.0, 2.1), 3.6);
            _positionTable.Add(new Key(0.1, 2.1), 4.17);
            _positionTable.Add(new Key(0.2, 2.1), 4.65);
            _positionTable.Add(new Key(0.3, 2.1), 5.05);
            _positionTable.Add(new Key(0.4, 2.1), 5.50);
            _positionTable.Add(new Key(0.5, 2.1), 6.00);
            _positionTable.Add(new Key(0.6, 2.1), 6.6);
            _positionTable.Add(new Key(0.7, 2.1), 7.20);
            _positionTable.Add(new Key(0.8, 2.1), 7.82);
            _positionTable.Add(new Key(0.9, 2.1), 8.45);
            _positionTable.Add(new Key(1.0, 2.1), 9.00);
            _positionTable.Add(new Key(1.1, 2.1), 9.75);
            _positionTable.Add(new Key(1.2, 2.1), 10.50);
            _positionTable.Add(new Key(1.3, 2.1), 11.20);
            _positionTable.Add(new Key(1.4, 2.1), 12.10);
            _positionTable.Add(new Key(1.5, 2.1), 12.90);
            _positionTable.Add(new Key(1.6, 2.1), 13.70);
            _positionTable.Add(new Key(1.7, 2.1), 14.35);
            _positionTable.Add(new Key(1.8, 2.1), 15.10);
            _positionTable.Add(new Key(1.9, 2.1), 16);
            _positionTable.Add(new Key(0.0, 2.2), 3.75);
            _positionTable.Add(new Key(0.1, 2.2), 4.25);
            _positionTable.Add(new Key(0.2, 2.2), 4.72);
            _positionTable.Add(new Key(0.3, 2.2), 5.20);
            _positionTable.Add(new Key(0.4, 2.2), 5.60);
            _positionTable.Add(new Key(0.5, 2.2), 6.10);
            _positionTable.Add(new Key(0.6, 2.2), 6.70);
            _positionTable.Add(new Key(0.7, 2.2), 7.35);
            _positionTable.Add(new Key(0.8, 2.2), 8.00);
            _positionTable.Add(new Key(0.9, 2.2), 8.55);
            _positionTable.Add(new Key(1.0, 2.2), 9.15);
            _positionTable.Add(new Key(1.1, 2.2), 9.85);
            _positionTable.Add(new Key(1.2, 2.2), 10.6);
            _positionTable.Add(new Key(1.3, 2.2), 11.30);
            _positionTable.Add(new Key(1.4, 2.2), 12.10);
            _positionTable.Add(new Key(1.5, 2.2), 12.90);
            _positionTable.Add(new Key(1.6, 2.2), 13.70);
            _positionTable.Add(new Key(1.7, 2.2), 14.40);
            _positionTable.Add(new Key(1.8, 2.2), 15.15);
            _positionTable.Add(new Key(1.9, 2.2), 16);
            _positionTable.Add(new Key(0.0, 2.3), 3.85);
            _positionTable.Add(new Key(0.1, 2.3), 4.35);
            _positionTable.Add(new Key(0.2, 2.3), 4.8);
            _positionTable.Add(new Key(0.3, 2.3), 5.25);
            _positionTable.Add(new Key(0.4, 2.3), 5.7);
            _positionTable.Add(new Key(0.5, 2.3), 6.22);
            _positionTable.Add(new Key(0.6, 2.3), 6.8);
            _positionTable.Add(new Key(0.7, 2.3), 7.40);
            _positionTable.Add(new Key(0.8, 2.3), 8.1);
            _positionTable.Add(new Key(0.9, 2.3), 8.65);
            _positionTable.Add(new Key(1.0, 2.3), 9.30);
            _positionTable.Add(new Key(1.1, 2.3), 9.9);
            _positionTable.Add(new Key(1.2, 2.3), 10.7);
            _positionTable.Add(new Key(1.3, 2.3), 11.40);
            _positionTable.Add(new Key(1.4, 2.3), 12.2);
            _positionTable.Add(new Key(1.5, 2.3), 12.95);
            _positionTable.Add(new Key(1.6, 2.3), 13.7);
            _positionTable.Add(new Key(1.7, 2.3), 14.40);
            _positionTable.Add(new Key(1.8, 2.3), 15.2);
            _positionTable.Add(new Key(1.9, 2.3), 16);
            _positionTable.Add(new Key(0.0, 2.4), 3.95);
            _positionTable.Add(new Key(0.1, 2.4), 4.4);
            _positionTable.Add(new Key(0.2, 2.4), 4.90);
            _positionTable.Add(new Key(0.3, 2.4), 5.35);
            _positionTable.Add(new Key(0.4, 2.4), 5.8);
            _positionTable.Add(new Key(0.5, 2.4), 6.3);
            _positionTable.Add(new Key(0.6, 2.4), 6.9);
            _positionTable.Add(new Key(0.7, 2.4), 7.50);
            _positionTable.Add(new Key(0.8, 2.4), 8.2);
            _positionTable.Add(new Key(0.9, 2.4), 8.8);
            _positionTable.Add(new Key(1.0, 2.4), 9.40);
            _positionTable.Add(new Key(1.1, 2.4), 10);
            _positionTable.Add(new Key(1.2, 2.4), 10.8);
            _positionTable.Add(new Key(1.3, 2.4), 11.50);
            _positionTable.Add(new Key(1.4, 2.4), 12.25);
            _positionTable.Add(new Key(1.5, 2.4), 13);
            _positionTable.Add(new Key(1.6, 2.4), 13.75);
            _positionTable.Add(new Key(1.7, 2.4), 14.45);
            _positionTable.Add(new Key(1.8, 2.4), 15.2);
            _positionTable.Add(new Key(1.9, 2.4), 16);
            _positionTable.Add(new Key(0.0, 2.5), 4);
            _positionTable.Add(new Key(0.1, 2.5), 4.5);
            _positionTable.Add(new Key(0.2, 2.5), 4.95);
            _positionTable.Add(new Key(0.3, 2.5), 5.40);
            _positionTable.Add(new Key(0.4, 2.5), 5.85);
            _positionTable.Add(new Key(0.5, 2.5), 6.40);
            _positionTable.Add(new Key(0.6, 2.5), 6.95);
            _positionTable.Add(new Key(0.7, 2.5), 7.55);
            _positionTable.Add(new Key(0.8, 2.5), 8.25);
            _positionTable.Add(new Key(0.9, 2.5), 8.85);
            _positionTable.Add(new Key(1.0, 2.5), 9.50);
            _positionTable.Add(new Key(1.1, 2.5), 10);
            _positionTable.Add(new Key(1.2, 2.5), 10.8);
            _positionTable.Add(new Key(1.3, 2.5), 11.55);
            _positionTable.Add(new Key(1.4, 2.5), 12.3);
            _positionTable.Add(new Key(1.5, 2.5), 13);
            _positionTable.Add(new Key(1.6, 2.5), 13.8);
            _positionTable.Add(new Key(1.7, 2.5), 14.50);
            _positionTable.Add(new Key(1.8, 2.5), 15.25);
            _positionTable.Add(new Key(1.9, 2.5), 16);
            _positionTable.Add(new Key(0.0, 2.6), 4.07);
            _positionTable.Add(new Key(0.1, 2.6), 4.55);
            _positionTable.Add(new Key(0.2, 2.6), 5.05);
            _positionTable.Add(new Key(0.3, 2.6), 5.47);
            _positionTable.Add(new Key(0.4, 2.6), 5.95);
            _positionTable.Add(new Key(0.5, 2.6), 6.45);
            _positionTable.Add(new Key(0.6, 2.6), 7.00);
            _positionTable.Add(new Key(0.7, 2.6), 7.65);
            _positionTable.Add(new Key(0.8, 2.6), 8.35);
            _positionTable.Add(new Key(0.9, 2.6), 8.95);
            _positionTable.Add(new Key(1.0, 2.6), 9.55);
            _positionTable.Add(new Key(1.1, 2.6), 10.10);
            _positionTable.Add(new Key(1.2, 2.6), 10.90);
            _positionTable.Add(new Key(1.3, 2.6), 11.60);
            _positionTable.Add(new Key(1.4, 2.6), 12.32);
            _positionTable.Add(new Key(1.5, 2.6), 13);
            _positionTable.Add(new Key(1.6, 2.6), 13.8);
            _positionTable.Add(new Key(1.7, 2.6), 14.50);
            _positionTable.Add(new Key(1.8, 2.6), 15.25);
            _positionTable.Add(new Key(1.9, 2.6), 16);
            _positionTable.Add(new Key(0.0, 2.7), 4.1);
            _positionTable.Add(new Key(0.1, 2.7), 4.6);
            _positionTable.Add(new Key(0.2, 2.7), 5.1);
            _positionTable.Add(new Key(0.3, 2.7), 5.53);
            _positionTable.Add(new Key(0.4, 2.7), 6.00);
            _positionTable.Add(new Key(0.5, 2.7), 6.50);
            _positionTable.Add(new Key(0.6, 2.7), 7.05);
            _positionTable.Add(new Key(0.7, 2.7), 7.7);
            _positionTable.Add(new Key(0.8, 2.7), 8.4);
            _positionTable.Add(new Key(0.9, 2.7), 9.00);
            _positionTable.Add(new Key(1.0, 2.7), 9.60);
            _positionTable.Add(new Key(1.1, 2.7), 10.10);
            _positionTable.Add(new Key(1.2, 2.7), 10.9);
            _positionTable.Add(new Key(1.3, 2.7), 11.63);
            _positionTable.Add(new Key(1.4, 2.7), 12.35);
            _positionTable.Add(new Key(1.5, 2.7), 13);
            _positionTable.Add(new Key(1.6, 2.7), 13.8);
            _positionTable.Add(new Key(1.7, 2.7), 14.5);
            _positionTable.Add(new Key(1.8, 2.7), 15.25);
            _positionTable.Add(new Key(1.9, 2.7), 16);
            _positionTable.Add(new Key(0.0, 2.8), 4.15);
            _positionTable.Add(new Key(0.1, 2.8), 4.62);
            _positionTable.Add(new Key(0.2, 2.8), 5.15);
            _positionTable.Add(new Key(0.3, 2.8), 5.56);
            _positionTable.Add(new Key(0.4, 2.8), 6.05);
            _positionTable.Add(new Key(0.5, 2.8), 6.55);
            _positionTable.Add(new Key(0.6, 2.8), 7.08);
            _positionTable.Add(new Key(0.7, 2.8), 7.73);
            _positionTable.Add(new Key(0.8, 2.8), 8.45);
            _positionTable.Add(new Key(0.9, 2.8), 9.05);
            _positionTable.Add(new Key(1.0, 2.8), 9.65);
            _positionTable.Add(new Key(1.1, 2.8), 10.20);
            _positionTable.Add(new Key(1.2, 2.8), 10.90);
            _positionTable.Add(new Key(1.3, 2.8), 11.65);
            _positionTable.Add(new Key(1.4, 2.8), 12.35);
            _positionTable.Add(new Key(1.5, 2.8), 13);
            _positionTable.Add(new Key(1.6, 2.8), 13.8);
            _positionTable.Add(new Key(1.7, 2.8), 14.50);
            _positionTable.Add(new Key(1.8, 2.8), 15.25);
            _positionTable.Add(new Key(1.9, 2.8), 16);
            _positionTable.Add(new Key(0.0, 2.9), 4.2);
            _positionTable.Add(new Key(0.1, 2.9), 4.65);
            _positionTable.Add(new Key(0.2, 2.9), 5.17);
            _positionTable.Add(new Key(0.3, 2.9), 5.60);
            _positionTable.Add(new Key(0.4, 2.9), 6.07);
            _positionTable.Add(new Key(0.5, 2.9), 6.57);
            _positionTable.Add(new Key(0.6, 2.9), 7.12);
            _positionTable.Add(new Key(0.7, 2.9), 7.75);
            _positionTable.Add(new Key(0.8, 2.9), 8.50);
            _positionTable.Add(new Key(0.9, 2.9), 9.10);
            _positionTable.Add(new Key(1.0, 2.9), 9.70);
            _positionTable.Add(new Key(1.1, 2.9), 10.20);
            _positionTable.Add(new Key(1.2, 2.9), 10.90);
            _positionTable.Add(new Key(1.3, 2.9), 11.65);
            _positionTable.Add(new Key(1.4, 2.9), 12.35);
            _positionTable.Add(new Key(1.5, 2.9), 13);
            _positionTable.Add(new Key(1.6, 2.9), 13.8);
            _positionTable.Add(new Key(1.7, 2.9), 14.50);
            _positionTable.Add(new Key(1.8, 2.9), 15.25);
            _positionTable.Add(new Key(1.9, 2.9), 16);
            // Last block, T_R = 3, the upper bound TabularPositionIndex accepts. Max(2.93) yields
            // 3, so inputs just below the bound take their upper corners from this block.
            _positionTable.Add(new Key(0.0, 3), 4.25);
            _positionTable.Add(new Key(0.1, 3), 4.67);
            _positionTable.Add(new Key(0.2, 3), 5.2);
            _positionTable.Add(new Key(0.3, 3), 5.65);
            _positionTable.Add(new Key(0.4, 3), 6.12);
            _positionTable.Add(new Key(0.5, 3), 6.60);
            _positionTable.Add(new Key(0.6, 3), 7.15);
            _positionTable.Add(new Key(0.7, 3), 7.80);
            _positionTable.Add(new Key(0.8, 3), 8.55);
            _positionTable.Add(new Key(0.9, 3), 9.10);
            _positionTable.Add(new Key(1.0, 3), 9.70);
            _positionTable.Add(new Key(1.1, 3), 10.20);
            _positionTable.Add(new Key(1.2, 3), 10.90);
            _positionTable.Add(new Key(1.3, 3), 11.65);
            _positionTable.Add(new Key(1.4, 3), 12.35);
            _positionTable.Add(new Key(1.5, 3), 13);
            _positionTable.Add(new Key(1.6, 3), 13.8);
            _positionTable.Add(new Key(1.7, 3), 14.50);
            _positionTable.Add(new Key(1.8, 3), 15.25);
            _positionTable.Add(new Key(1.9, 3), 16);
        }

        /// <summary>
        /// Tries an exact key match first, so a grid point returns its stored value without
        /// interpolation or rounding. Only on a miss does it fall back to Interpolate. An input
        /// such as 0.1 + 0.2 (0.30000000000000004) misses here but is bracketed to 0.3–0.4 with a
        /// fraction of about 5.6e-16, so after rounding it gives the 0.3 result.
        /// </summary>
        private double FindInTable(double H_R, double T_R)
        {
            var key = new Key(H_R, T_R);
            if (_positionTable.TryGetValue(key, out var value))
                return value;

            // A miss means at least one coordinate is not exactly one of the stored doubles, so
            // Min and Max below differ for that coordinate.
            return Interpolate(H_R, T_R);
        }

        /// <summary>
        /// Bilinear interpolation on the 0.1 grid. Min and Max bracket each coordinate and the four
        /// corner values are read. Two interpolations along H_R, at T_R_min and T_R_max, give a and
        /// b, and one interpolation along T_R blends them. For (0.23, 1.07) the corners are 2.75,
        /// 3.1, 2.92 and 3.30. The H_R fraction of 0.3 gives a = 2.855 and b = 3.034, and the T_R
        /// fraction of 0.7 gives 2.9803, which rounds to 2.98.
        /// </summary>
        private double Interpolate(double H_R, double T_R)
        {
            // When a coordinate already lies on a tenth, Min and Max return the same value, and
            // the ternaries below detect this so they do not divide by zero. For example, H_R =
            // 0.2 gives min = max = 0.2, and a reduces to a_min.
            double H_R_min = Min(H_R);
            double H_R_max = Max(H_R);
            double T_R_min = Min(T_R);
            double T_R_max = Max(T_R);

            // a_min and a_max lie on the lower T_R row, and b_min and b_max on the upper one. The
            // indexer throws if any of these keys is absent, so the table must hold every tenth
            // that Min and Max can produce.
            double a_min = _positionTable[new Key(H_R_min, T_R_min)];
            double a_max = _positionTable[new Key(H_R_max, T_R_min)];
            double b_min = _positionTable[new Key(H_R_min, T_R_max)];
            double b_max = _positionTable[new Key(H_R_max, T_R_max)];

            // a and b interpolate along H_R within the lower and upper T_R rows. The equality
            // tests cover an H_R that sits exactly on a tenth, where both brackets coincide and
            // the fraction would otherwise be 0/0.
            double a = H_R_max == H_R_min ? a_min : a_min + (a_max - a_min) * (H_R - H_R_min) / (H_R_max - H_R_min);
            double b = H_R_max == H_R_min ? b_min : b_min + (b_max - b_min) * (H_R - H_R_min) / (H_R_max - H_R_min);
            // Blends a and b along T_R in the same way, again guarding the on-grid case. The
            // result is rounded to two decimals, the most any stored value uses, with Math.Round's
            // default midpoint-to-even rule. Exact hits returned by FindInTable skip this
            // rounding.
            return Math.Round(T_R_max == T_R_min ? a : a + (b - a) * (T_R - T_R_min) / (T_R_max - T_R_min), 2);
        }

        #endregion

        #region Guth

        /// <summary>
        /// Derives two angles from the observer-relative light direction. The first is measured
        /// between E2 and the direction with its X1 component dropped, so it lies within the X2–X3
        /// plane. The second is measured between E1 and the full direction.
        /// </summary>
        private static double GuthFactor(Vector3 direction)
        {
            // Zeroing X1 restricts this angle to the X2–X3 plane; the X1 component only affects
            // the second angle below.
            double angle = LorsaRa.Math.LinearAlgebra.Helper.Angle(Vector3.E2, new Vector3(0, direction.X2, direction.X3)); //al
            // A direction whose in-plane angle from E2 exceeds a right angle gets double.MaxValue
            // instead of a formula value, so the exponential is evaluated only for angles up to 90
            // degrees.
            if (angle > Math.PI / 2)
                return double.MaxValue;

            // The second angle uses the full vector. In the call below it becomes beta, while the
            // in-plane angle becomes alpha; swapping the arguments would change the result because
            // the formula treats the two asymmetrically.
            double gamma = LorsaRa.Math.LinearAlgebra.Helper.Angle(Vector3.E1, direction); //be
            return GuthFactor(angle, gamma);
        }

        /// <summary>
        /// Closed-form index computed from two angles given in radians. Both angles are converted
        /// to degrees, and the result is e raised to a quadratic in beta whose two coefficients
        /// depend on alpha.
        /// </summary>
        private static double GuthFactor(double alpha, double beta)
        {
            // The coefficients below are evaluated on the converted values, so callers must pass
            // radians, as GuthFactor(Vector3) does with the angles it compares against Math.PI /
            // 2.
            alpha = LorsaRa.Math.AngleHelper.RadianToDegree(alpha);
            beta = LorsaRa.Math.AngleHelper.RadianToDegree(beta);

            // The exponent is c1·0.001·beta + c2·0.00001·beta², where c1 = 35.2 − 0.31889·alpha −
            // 1.22·e^(−2·alpha/9) and c2 = 21 + 0.26667·alpha − 0.002963·alpha². Beta = 0 gives
            // exactly 1 for any alpha. Example with alpha = 0 and beta = 10: c1 = 33.98 and c2 =
            // 21, so the exponent is 0.3398 + 0.021 = 0.3608 and the result is about 1.434.
            return Math.Exp((35.2 - 0.31889 * alpha - 1.22 * Math.Exp(-2 * alpha / 9)) * 0.001 * beta + (21 + 0.26667 * alpha - 0.002963 * alpha * alpha) * 0.00001 * beta * beta);
        }

        #endregion

        #region Helper

        /// <summary>
        /// Returns the smallest tenth not below the value, used as the upper bracket in
        /// Interpolate. It rounds to one decimal and, if that rounding fell below the input, rounds
        /// value + 0.1 instead. For Max(0.23), Round gives 0.2, which is below 0.23, so the method
        /// returns Round(0.33, 1) = 0.3. Max(0.2) stays 0.2.
        /// </summary>
        private static double Max(double value)
        {
            double a = Math.Round(value, 1);
            // Only a downward rounding needs correcting; a result at or above the input is already
            // the upper bracket.
            if (a < value)
            {
                // Adding 0.1 before rounding lifts the result by one tenth. Rounding again returns
                // a one-decimal value, so it can be used directly in a table key.
                a = Math.Round(value + 0.1, 1);
            }

            return a;
        }

        /// <summary>
        /// Mirror of Max for the lower bracket. Min(1.07) first rounds to 1.1, which is above 1.07,
        /// so it returns Round(0.97, 1) = 1.0. A value already on a tenth comes back unchanged.
        /// </summary>
        private static double Min(double value)
        {
            double a = Math.Round(value, 1);
            // Only an upward rounding needs correcting; when Round lands at or below the input, it
            // already is the lower bracket.
            if (a > value)
            {
                a = Math.Round(value - 0.1, 1);
            }

            return a;
        }

        #endregion
    }
}
