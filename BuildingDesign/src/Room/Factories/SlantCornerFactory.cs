/*
 * Builds a room like the L-shaped factory but with the A by B corner cut on a slant instead of
 * notched. It inherits the properties, ranking, validation and defaults, and changes only the
 * shape class passed to the extrusion.
 */
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Math.LinearAlgebra.Geometry.D3.CornerShape;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Factories;
using System.Windows.Controls;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF;
using LorsaRa.Common.WPF.Converters;
using static LorsaRa.Math.LinearAlgebra.Helper;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;

namespace BuildingDesign.Room.Factories
{
    public class SlantCornerFactory : LShapedFactory
    {
        public SlantCornerFactory() : base(Properties.Resources.SlantCornerRoomFactoryName, LorsaRa.Common.Properties.Resources.Group_General)
        {
        }

        /// <inheritdoc/>
        public override string Id => "Room_SlantCornerFactory";

        /// <inheritdoc/>
        protected override ExtrudedGeometryVector CreateRoomGeometry( out ITransformation<Vector3, double> roomTransformation)
        {
            roomTransformation = null;
            // The arguments match the L-shape's, so Corner chooses which corner is cut, and the
            // rotation, extrusion by RoomHeight and flip follow the same steps.
            SlantCornerShape slantCornerShape = new (new Size2(RoomWidth, RoomDepth), new Size2(A, B), Corner, OriginLocation.CenterMetric);
            slantCornerShape.Transform(MatrixD3.Rotation(new Vector3(1, 0, 0), -PI / 2));
            ExtrudedGeometryVector extrudedGeometry = new(slantCornerShape, RoomHeight);
            extrudedGeometry.Flip();
            return extrudedGeometry;
        }
    }
}
