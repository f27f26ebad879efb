// Part of the device stand-in's metadata (see Metadata.cs): the cloning of the stand-in's settings, registered with the
// shell's view model and an app bar icon (Actions/StandInCloning.xaml).

using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DordaVio.Toolset;
using DordaVio.Toolset.Actions;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.Shell.Actions;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;

[assembly: RegisterMetadataActionViewModel(typeof(Stubs.StandInMetadata.Cloning), typeof(CloningActionViewModel))]
[assembly: RegisterAppBarIconLocation(typeof(Stubs.StandInMetadata.Cloning), "Actions/StandInCloning.xaml")]

namespace Stubs.StandInMetadata
{
    /// <summary>
    /// The cloning of the stand-in's settings: its persisted settings are its protected learnt data sets of the names
    /// the metadata knows, read from the device and written back over the data set messages. A settings stream holds
    /// their number, then each one's name, length and content.
    /// </summary>
    public sealed class Cloning : CloningAction
    {
        /// <summary>The names of the stand-in's persisted (protected learnt) data sets.</summary>
        public static readonly string[] PersistedDataSets = { "Calibration" };

        private Cloning(IDevice device)
            : base(device)
        {
            device.IsConnectedChanged += Device_IsConnectedChanged;
        }

        public override bool CanBeUsedWithDevice => Device.IsConnected;

        public override bool CanSend => Device.IsConnected;

        public override void SaveSettings(Stream destination, Action<CloningState> onStateChanged, bool isInteractive)
        {
            Run(onStateChanged, handler =>
            {
                var writer = new BinaryWriter(destination);
                writer.Write(PersistedDataSets.Length);
                foreach (string name in PersistedDataSets)
                {
                    var retrieved = (RetrievedDataSetMessage)Exchange(handler, new RetrieveProtectedLearntDataSetMessage { DataSetName = name });
                    writer.Write(name);
                    writer.Write(retrieved.GetData().Length);
                    writer.Write(retrieved.GetData());
                }

                writer.Flush();
            });
        }

        public override void LoadSettings(Stream source, Action<CloningState> onStateChanged)
        {
            Run(onStateChanged, handler =>
            {
                var reader = new BinaryReader(source);
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    var store = new StoreProtectedLearntDataSetMessage { DataSetName = reader.ReadString() };
                    store.SetData(reader.ReadBytes(reader.ReadInt32()));
                    Exchange(handler, store);
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Device.IsConnectedChanged -= Device_IsConnectedChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs the operation on a worker thread, connected to the device's data set port, and reports its states.
        /// </summary>
        private void Run(Action<CloningState> onStateChanged, Action<AsyncDataSetSocketHandler> operation)
        {
            IPAddress address = Device.NetworkAddress;
            bool isLittleEndian = Device.IsLittleEndian;
            Task.Run(() =>
            {
                onStateChanged(CloningState.Processing);
                try
                {
                    using (var handler = new AsyncDataSetSocketHandler(new IPEndPoint(address, Metadata.OSPort), TimeSpan.FromSeconds(10), isLittleEndian))
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    {
                        if (handler.Connect(timeout.Token, new ManualResetEvent(false), () => { }).Result != SocketHandlerResult.Succeeded)
                        {
                            throw new IOException("The device could not be reached.");
                        }

                        operation(handler);
                    }

                    onStateChanged(CloningState.Succeeded);
                }
                catch (Exception ex) when (ex is IOException || ex is AggregateException)
                {
                    onStateChanged(CloningState.Failed);
                }
            });
        }

        /// <summary>
        /// Sends a request and returns the device's answer; an answer with an error (or none) fails the operation.
        /// </summary>
        private static DataSetResponseMessage Exchange(AsyncDataSetSocketHandler handler, DataSetMessage request)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                if (handler.SendMessage(request, null, timeout.Token, new ManualResetEvent(false), () => { }).Result != SocketHandlerResult.Succeeded)
                {
                    throw new IOException(request.Description + " failed.");
                }
            }

            return handler.Response;
        }

        private void Device_IsConnectedChanged(object sender, EventArgs e)
        {
            OnCanSendChanged();
        }
    }
}
