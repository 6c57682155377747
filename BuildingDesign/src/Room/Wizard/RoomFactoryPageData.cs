using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using BuildingDesign.Node.Factories;
using BuildingDesign.Node.Wizard;
using System.ComponentModel;

namespace BuildingDesign.Room.Wizard
{
    /// <summary>
    /// Provides data page that is used to configure node factory
    /// </summary>
    public class RoomFactoryPageData : NodeFactoryPageData
    {
        /// <summary>
        /// Initializes new instance of the <see cref="RoomFactoryPageData"/> class and initializes it with provided arguments
        /// </summary>
        /// <param name="parentData">Parent data that should share data between its sub data</param>
        /// <param name="availableNodeFactories">Array of available factories to this data page</param>
        /// <param name="factory">Factory that should be set to this instance by default</param>
        public RoomFactoryPageData(Data parentData, Factory[] availableNodeFactories, Factory factory) : base(parentData, availableNodeFactories, factory)
        {
        }

        /// <summary>
        /// A change of room height is applied directly to the geometry of the existing room,
        /// without rebuilding it. Every other factory change goes to the base handling.
        /// </summary>
        protected override void OnNodeFactoryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Factories.Factory.RoomHeight))
            {
                Room node = ParentData.Node as Room;
                if (!node.IsNull())
                {
                    ExtrudedGeometryVector geometry = node.Geometry;
                    if (!geometry.IsNull())
                    {
                        // The "as" cast assumes the sender is a room factory. Any other sender
                        // would fail here when its RoomHeight is read.
                        geometry.Height = (sender as Factories.Factory).RoomHeight;
                    }
                }
            }
            else
                base.OnNodeFactoryPropertyChanged(sender, e);
        }
    }
}
