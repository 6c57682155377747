/*
 * Declares the Mimetra variant of the base insolation calculation. It overrides only three things:
 * its fixed Id, a display name read from resources, and the names of the observed values it
 * computes.
 */
using LorsaRa.Common;
using LorsaRa.Modelling.Scene;
using BuildingDesign;
using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Insolation.Properties;
using BuildingDesign.Project;
using BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues;
using BuildingDesign.Mimetra.EvaluatedPointsGroups;
using BuildingDesign.Mimetra.Properties;

namespace BuildingDesign.Mimetra.Computations
{
    /// <summary>
    /// Mimetra variant of the insolation calculation, registered under the Id below.
    /// </summary>
    public class InsolationMethod : BuildingDesign.Insolation.Computations.InsolationMethod
    {
        public override string Id => "Mimetra Insolation calculation";

        public override string Name => BuildingDesign.Mimetra.Properties.Resources.MimetraShortDescription;

        /// <summary>
        /// Lists the three observed-value names this calculation produces. A new array is built on
        /// every call, so a caller that changes the result cannot affect other callers.
        /// </summary>
        protected override string[] CreateComputedObservedValues()
        {
            return new string[] {
                "Insolation",
                "InsolationBalance",
                "InsolationArea"
            };
        }
    }
}
