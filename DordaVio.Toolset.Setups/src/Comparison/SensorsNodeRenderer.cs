/*
 * Renders a sensors node by grouping its sensors on the group name of each sensor's resolved input
 * and adding one SensorGroupRenderer per group. When the base marks the node as locked, no groups
 * are added.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Nodes;
    using DordaVio.Toolset.Setups.Sensors;
    using System;
    using System.Linq;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A class representing a comparison of sensor nodes.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class SensorsNodeRenderer : SetupNodeRenderer
    {
        internal SensorsNodeRenderer( SensorsNode node, String hash )
            : base( node, hash )
        {
            if( !IsLocked )
            {
                Populate( node );
            }
        }

        private void Populate( SensorsNode node )
        {
            // Groups come out in the order their names first occur, and each group keeps its
            // sensors in their original order.
            var sensors = from s in node.Sensors
                          group s by s.ResolvedInput.GroupName into g
                          select new { Name = g.Key, Sensors = g.AsEnumerable() };


            foreach( var s in sensors )
            {
                // A group with no sensors adds no child.
                if( s.Sensors.Any() )
                {
                    Children.Add( new SensorGroupRenderer( s.Name, s.Sensors ) );
                }
            }
        }
    }
}
