using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;

namespace BuildingDesign
{
    /// <summary>
    /// An object activator that creates a <see cref="GridNodeFactory"/>.
    /// <para>
    /// There are no configuration options.
    /// </para>
    /// </summary>
    public class GridNodeFactoryActivator : GridNodeFactory.Activator
    {
        /// <inheritdoc/>
        public override object CreateObject(IDeserializationData data)
        {
            // Configuration data is ignored. Every factory gets the same two fixed axes: E1 and
            // the negated E3.
            return new GridNodeFactory(Vector3.E1, Vector3.E3Negated);
        }
    }
}
