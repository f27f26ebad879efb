/*
 * Pairs a sporadic frame's name with the frame names listed for it; the array is stored as passed,
 * not copied, and neither property changes after construction.
 */
namespace DordaVio.Lin
{
    public class LdfSporadicFrame
    {
        // ----- protected interface -----

        internal LdfSporadicFrame(string name, string[] frames)
        {
            Name = name;
            Frames = frames;
        }

        // ----- public interface -----

        public string Name
        {
            get;
            private set;
        }

        public string[] Frames
        {
            get;
            private set;
        }
    }
}
