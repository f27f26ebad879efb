/*
 * Keeps one shared TrackMapData, creating a new one on first read, and raises InstanceChanged with
 * a null sender whenever it is replaced.
 */
namespace DordaVio.Toolset.Shell.Watch
{
    using System;
    using ViewModel;

    public static class TrackMapDataFactory
    {
        private static TrackMapData s_instance = null;

        public static event EventHandler InstanceChanged;

        public static TrackMapData Instance
        {
            get
            {
                // Lazy creation goes through ReplaceInstance, so the first read also raises
                // InstanceChanged.
                if (s_instance == null)
                {
                    ReplaceInstance(new TrackMapData());
                }

                return s_instance;
            }
        }

        public static void ReplaceInstance(TrackMapData trackMapData)
        {
            s_instance = trackMapData;

            if (InstanceChanged != null)
            {
                InstanceChanged(null, EventArgs.Empty);
            }
        }
    }
}
