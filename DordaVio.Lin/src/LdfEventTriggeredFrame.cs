namespace DordaVio.Lin
{
    /// <summary>Event triggered frame defined in the LDF file.</summary>
    public class LdfEventTriggeredFrame
    {
        /// <summary>
        /// The frames array is stored as given, not copied, so later changes by the caller show
        /// through Frames.
        /// </summary>
        internal LdfEventTriggeredFrame(string name, string collisionResolvingScheduleTable, int id, string[] frames)
        {
            Name = name;
            CollisionResolvingScheduleTable = collisionResolvingScheduleTable;
            // Id is the plain frame ID, not the protected ID with parity bits.
            Id = id;
            Frames = frames;
        }

        /// <summary>The name of the event triggered frame (LIN 1.3+).</summary>
        public string Name { get; private set; }

        /// <summary>The collision resolving schedule table name (LIN 1.3+).</summary>
        public string CollisionResolvingScheduleTable { get; private set; }

        /// <summary>The ID of the event triggered frame (0 to 63).</summary>
        /// <remarks>The ID is not the protected event triggered frame ID.</remarks>
        public int Id { get; private set; }

        /// <summary>A list of frames associated with this event triggered frame.</summary>
        public string[] Frames { get; private set; }
    }
}
