using LorsaRa.Lighting.Materials;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Lighting.Radiosity
{
    /// <summary>
    /// An abstract base class defining the concept of synthesis evaluation point, associated to a scene <see cref="Node"/>.
    /// </summary>
    public abstract class EvaluationPoint : IEvaluationPoint
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EvaluationPoint"/> class.
        /// </summary>
        /// <param name="node">The <see cref="ISceneNode{T}"/> containing the <see cref="EvaluationPoint"/>.</param>
        /// <param name="position">The location in space of the evaluation point.</param>
        protected EvaluationPoint(ISceneNode<Vector3> node, Vector3 position)
        {
            // Node and Position stay unset when the parameterless constructor is used.
            Node = node;
            // Positions are stored in single precision, which matches the float SIMD arrays they
            // are compared against.
            Position = (Vector3F)position;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EvaluationPoint" /> class.
        /// </summary>
        protected EvaluationPoint()
        { }

        /// <summary>
        /// Returns the scene node containing the evaluation point.
        /// </summary>
        public ISceneNode<Vector3> Node { get; private set; }

        /// <summary>
        /// The location in space of the evaluation point.
        /// </summary>
        public Vector3F Position { get; set; }

        /// <summary>
        /// The direct illumination in the material coming from lights.
        /// </summary>
        public Vector3F DirectIllumination { get; set; }

        /// <summary>
        /// The indirect illumination in the material reached by other surfaces' reflectance.
        /// </summary>
        public Vector3F ReflectedIllumination { get; set; }

        /// <summary>
        /// The direct illumination from lights (only white light transport).
        /// </summary>
        public Vector3F CleanDirectIllumination { get; set; }

        /// <summary>
        /// The reflected illumination to all environment (only white light transport).
        /// </summary>
        public Vector3F CleanReflectedIllumination { get; set; }

        /// <summary>
        /// The direct daylight permeation factor.
        /// </summary>
        public Vector3F DirectDaylightRatio { get; set; }

        /// <summary>
        /// The reflected daylight permeation factor.
        /// </summary>
        public Vector3F ReflectedDaylightRatio { get; set; }

        /// <summary>
        /// The total illumination (direct and reflected) throughout the surface.
        /// </summary>
        public Vector3F Illumination => DirectIllumination + ReflectedIllumination;

        /// <summary>
        /// The total clean illumination (direct and reflected, only) throughout the surface.
        /// </summary>
        public Vector3F CleanIllumination => CleanDirectIllumination + CleanReflectedIllumination;

        /// <summary>
        /// The total daylight permeation factor.
        /// </summary>
        public Vector3F DaylightRatio => DirectDaylightRatio + ReflectedDaylightRatio;

        /// <summary>
        /// The total illumination (direct, reflected and daylight) throughout the surface.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F CompoundIllumination(float outerIllumination) => Illumination + Daylight(outerIllumination);

        /// <summary>
        /// The total direct illumination (direct only and daylight) throughout the surface.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F DirectCompoundIllumination(float outerIllumination) => DirectIllumination + DirectDaylight(outerIllumination);

        /// <summary>
        /// The total reflected illumination (reflected only and daylight) throughout the surface.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F ReflectedCompoundIllumination(float outerIllumination) => ReflectedIllumination + ReflectedDaylight(outerIllumination);

        /// <summary>
        /// The total clean illumination (clean direct and reflected, only) throughout the surface.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F CleanCompoundIllumination(float outerIllumination) => CleanIllumination + Daylight(outerIllumination);

        /// <summary>
        /// The total clean direct illumination (direct only and daylight) throughout the surface.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F CleanDirectCompoundIllumination(float outerIllumination) => CleanDirectIllumination + DirectDaylight(outerIllumination);

        /// <summary>
        /// The total clean reflected illumination (clean reflected only and daylight) throughout the surface.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F CleanReflectedCompoundIllumination(float outerIllumination) => CleanReflectedIllumination + ReflectedDaylight(outerIllumination);

        /// <summary>
        /// The direct daylight permeation.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F DirectDaylight(float outerIllumination) => DirectDaylightRatio * outerIllumination;

        /// <summary>
        /// The reflected daylight permeation.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F ReflectedDaylight(float outerIllumination) => ReflectedDaylightRatio * outerIllumination;

        /// <summary>
        /// The daylight permeation.
        /// </summary>
        /// <param name="outerIllumination">The incoming illumination outside the given surface.</param>
        public Vector3F Daylight(float outerIllumination) => DaylightRatio * outerIllumination;

        /// <summary>
        /// Updates the value of <see cref="DirectIllumination"/> to the direct component illumination on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public abstract void UpdateDirectIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer);

        /// <summary>
        /// Updates the value of <see cref="ReflectedIllumination"/> to the reflected component illumination on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public abstract void UpdateReflectedIllumination(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer);

        /// <summary>
        /// Updates the <see cref="DirectDaylightRatio"/> with the direct component of daylight permeation factor on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public abstract void UpdateDirectDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer);

        /// <summary>
        /// Updates the <see cref="ReflectedDaylightRatio"/> with the reflected component of daylight permeation factor on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public abstract void UpdateReflectedDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer);

        /// <summary>
        /// Updates the <see cref="DirectDaylightRatio"/> with the transmitted component of daylight permeation factor on the point.
        /// </summary>
        /// <param name="radiosity">The radiosity.</param>
        /// <param name="intersectionsBuffer">A initialization intersections buffer.</param>
        public abstract void UpdateTransmitDaylight(Radiosity radiosity, Radiosity.IntersectionsContext intersectionsBuffer);
    }
}
