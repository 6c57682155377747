using LorsaRa.Common.Collections;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math.Functions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Scene.Nodes
{

    /// <summary>
    ///  Provides helpful methods and properties for use the types in this namespace.
    /// </summary>
    public static class Helper
    {

        /// <summary>
        /// Defines the <see cref="DynamicProperty"/> that represents the mesh illuminated by a node.
        /// </summary>
        public static readonly DynamicProperty IlluminatedMeshProperty = DynamicProperty.Register<PolygonMesh>("IlluminatedMesh", null,
            false, null, false);

        /// <summary>
        /// Returns the luminous characteristic.
        /// </summary>
        /// <param name="geometryNode">The geometry node.</param>
        /// <returns>The result.</returns>
        public static IFunction2<double, double> LuminousCharacteristic(this IGeometryNode<Vector3> geometryNode) => Common.Collections.Helper.Value<IFunction2<double, double>>(geometryNode, LuminousCharacteristicProperty);

        /// <summary>
        /// Defines the <see cref="DynamicProperty"/> that represents the angular profile of the light emitted by a node.
        /// </summary>
        public static readonly DynamicProperty LuminousCharacteristicProperty = DynamicProperty.Register<IFunction2<double, double>>(
            nameof(LuminousCharacteristic), null, true, null, true);

        /// <summary>
        /// Sets the luminous characteristic.
        /// </summary>
        /// <param name="geometryNode">The input geometry node.</param>
        /// <param name="luminousCharacteristic">The result.</param>
        public static void SetLuminousCharacteristic(this IGeometryNode<Vector3> geometryNode, IFunction2<double, double> luminousCharacteristic) => geometryNode.DP[LuminousCharacteristicProperty] = luminousCharacteristic;

        /// <summary>
        /// Defines the <see cref="DynamicProperty"/> that represents the total luminous flux of a node emitted to the environment.
        /// </summary>
        public static readonly DynamicProperty LuminousFluxProperty = DynamicProperty.Register<double>(nameof(LuminousFlux), 0, true, null, true);

        /// <summary>
        /// Sets the clone behaviour of the registered properties.
        /// </summary>
        static Helper()
        {
            // Clones share the same characteristic function instead of copying it, so changing the
            // function object changes it for every clone.
            LuminousCharacteristicProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Share;
            // The illuminated mesh is left off clones, so each copy starts with no mesh of its
            // own.
            IlluminatedMeshProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Ignore;
        }

        /// <summary>
        /// Returns the luminous flux.
        /// </summary>
        /// <param name="geometryNode">The input geometry node.</param>
        /// <returns>The result.</returns>
        public static double LuminousFlux(this IGeometryNode<Vector3> geometryNode) => Common.Collections.Helper.Value<double>(geometryNode, LuminousFluxProperty);

        /// <summary>
        /// Sets the luminous flux.
        /// </summary>
        /// <param name="geometryNode">The input geometry node.</param>
        /// <param name="luminousFlux">The input luminous flux.</param>
        public static void SetLuminousFlux(this IGeometryNode<Vector3> geometryNode, double luminousFlux) => geometryNode.DP[LuminousFluxProperty] = luminousFlux;

        /// <summary>
        /// Returns the given node's illumination material.
        /// </summary>
        /// <param name="sceneNode">The given node.</param>
        /// <returns>The illumination material.</returns>
        public static IIlluminationMaterial IlluminationMaterial(this ISceneNode<Vector3> sceneNode) => (sceneNode as IGeometryNode<Vector3>)?.Material as IIlluminationMaterial;
    }
}
