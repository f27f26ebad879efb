/*
 * Runs packet-loss and bandwidth tests against the network address of one device or one auxiliary
 * device, and exposes each test's progress as a proportion and a text. A command starts a test on
 * the thread pool. The test reports back through Progress<T> callbacks, which post to the
 * synchronization context captured when the test is created, normally the UI thread. A proportion
 * of 1 or more, or below 0, ends the test. The two commands are enabled only while no test runs
 * and the target is ready: for a device that means its State is Idle, and for an auxiliary device
 * it means one is set.
 */
using System;
using System.Threading;
using DordaVio.Toolset.Ethernet.Diagnostics;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Devices
{
    public class TestConnectionViewModel : DisposableNotifyPropertyChangedBase
    {
        private const string s_logSource = "TestConnectionViewModel";

        private readonly System.ComponentModel.PropertyChangedEventArgs m_testInProgressChangedArgs;
        private bool                                                    m_testInProgress;
        /// <summary>
        /// Holds the running test. Both commands share this field, and the thread-pool work item
        /// reads it when it starts.
        /// </summary>
        private IDiagnosticTest                                         m_test;

        private readonly System.ComponentModel.PropertyChangedEventArgs m_testPacketLossProgressProportionChangedArgs;
        private double                                                  m_testPacketLossProgressProportion;
        private readonly System.ComponentModel.PropertyChangedEventArgs m_testPacketLossProgressTextChangedArgs;
        private string                                                  m_testPacketLossProgressText;

        private readonly System.ComponentModel.PropertyChangedEventArgs m_testBandwidthProgressProportionChangedArgs;
        private double                                                  m_testBandwidthProgressProportion;
        private readonly System.ComponentModel.PropertyChangedEventArgs m_testBandwidthProgressTextChangedArgs;
        private string                                                  m_testBandwidthProgressText;

        /// <summary>
        /// For a device whose State is watched: state changes recompute whether the test commands
        /// may run.
        /// </summary>
        public TestConnectionViewModel(IDevice device) : this()
        {
            if (device == null) 
            {
                throw new ArgumentNullException(nameof(device));
            }

            Device = device;
            // This subscription is removed in Dispose, so the device's event stops keeping this
            // object alive.
            Device.StateChanged += Device_StateChanged;

            UpdateCanExecuteCommands();
        }

        /// <summary>
        /// An auxiliary device has no state event, so its commands depend only on TestInProgress
        /// and on AuxiliaryDevice being set.
        /// </summary>
        public TestConnectionViewModel(IAuxiliaryDevice auxiliaryDevice) : this()
        {
            if (auxiliaryDevice == null) 
            {
                throw new ArgumentNullException(nameof(auxiliaryDevice));
            }

            AuxiliaryDevice = auxiliaryDevice;

            UpdateCanExecuteCommands();
        }

        /// <summary>
        /// Shared setup for both public constructors: it creates the cached change arguments and
        /// the two commands, which UpdateCanExecuteCommands then needs.
        /// </summary>
        private TestConnectionViewModel()
        {
            m_testInProgressChangedArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(TestInProgress));

            m_testPacketLossProgressProportionChangedArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(TestPacketLossProgressProportion));
            m_testPacketLossProgressTextChangedArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(TestPacketLossProgressText));

            m_testBandwidthProgressProportionChangedArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(TestBandwidthProgressProportion));
            m_testBandwidthProgressTextChangedArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(TestBandwidthProgressText));

            TestPacketLossCommand = new ParameterlessCommand(TestPacketLoss);
            TestBandwidthCommand = new ParameterlessCommand(TestBandwidth);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Device != null)
                {
                    Device.StateChanged -= Device_StateChanged;
                    Device = null;
                }

                if (AuxiliaryDevice != null)
                {
                    AuxiliaryDevice = null;
                }
            }
        }

        public IDevice Device { get; private set; }

        public IAuxiliaryDevice AuxiliaryDevice { get; private set; }

        public bool TestInProgress
        {
            get
            {
                return m_testInProgress;
            }
            private set
            {
                // Command states are recomputed on every assignment, even when the value does not
                // change.
                Set(m_testInProgressChangedArgs, ref m_testInProgress, value);
                UpdateCanExecuteCommands();
            }
        }

        public double TestPacketLossProgressProportion
        {
            get
            {
                return m_testPacketLossProgressProportion;
            }
            private set
            {
                Set(m_testPacketLossProgressProportionChangedArgs, ref m_testPacketLossProgressProportion, value);
            }
        }

        public string TestPacketLossProgressText
        {
            get
            {
                return m_testPacketLossProgressText;
            }
            private set
            {
                Set(m_testPacketLossProgressTextChangedArgs, ref m_testPacketLossProgressText, value);
            }
        }

        public double TestBandwidthProgressProportion
        {
            get
            {
                return m_testBandwidthProgressProportion;
            }
            private set
            {
                Set(m_testBandwidthProgressProportionChangedArgs, ref m_testBandwidthProgressProportion, value);
            }
        }

        public string TestBandwidthProgressText
        {
            get
            {
                return m_testBandwidthProgressText;
            }
            private set
            {
                Set(m_testBandwidthProgressTextChangedArgs, ref m_testBandwidthProgressText, value);
            }
        }

        public ParameterlessCommand TestPacketLossCommand { get; private set; }

        private void TestPacketLoss()
        {
            TestInProgress = true;

            // Tests the device if one is set, and otherwise the auxiliary device. The progress
            // objects are created here on the calling thread, so callbacks are posted back to it.
            m_test = new PacketLossTest((Device != null) ? Device.NetworkAddress : AuxiliaryDevice.NetworkAddress,
                                        new Progress<double>((value) =>
                                        {
                                            OnTestPacketLossProgressProportionChanged(value);
                                        }),
                                        new Progress<string>((value) =>
                                        {
                                            TestPacketLossProgressText = value;
                                        }));

            // Run is called on a thread-pool thread so the caller is not blocked while the test
            // runs.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                m_test.Run();
            });
        }

        private void OnTestPacketLossProgressProportionChanged(double value)
        {
            TestPacketLossProgressProportion = value;

            // A value of 1 or more, or a negative value, ends the test: it clears TestInProgress,
            // which re-enables the commands, and releases the test.
            if (value >= 1 || value < 0)
            {
                TestInProgress = false;
                m_test = null;
            }
        }

        public ParameterlessCommand TestBandwidthCommand { get; private set; }

        private void TestBandwidth()
        {
            TestInProgress = true;

            m_test = new BandwidthTest((Device != null) ? Device.NetworkAddress : AuxiliaryDevice.NetworkAddress,
                                       new Progress<double>((value) =>
                                       {
                                           OnTestBandwidthProgressProportionChanged(value);
                                       }),
                                       new Progress<string>((value) =>
                                       {
                                           TestBandwidthProgressText = value;
                                       }));

            ThreadPool.QueueUserWorkItem((state) =>
            {
                m_test.Run();
            });
        }

        private void OnTestBandwidthProgressProportionChanged(double value)
        {
            TestBandwidthProgressProportion = value;

            // Same end condition as the packet-loss test. Here only TestInProgress is cleared.
            if (value >= 1 || value < 0)
            {
                TestInProgress = false;
            }
        }

        private void Device_StateChanged(object sender, EventArgs e)
        {
            UpdateCanExecuteCommands();
        }

        private void UpdateCanExecuteCommands()
        {
            // For example, an idle device with no test running gives false, which enables both
            // commands. After Dispose, Device and AuxiliaryDevice are both null, so the commands
            // stay disabled.
            bool isExecuteDisabled = TestInProgress || ((Device != null) ? Device.State != DeviceStateType.Idle : AuxiliaryDevice == null);

            TestPacketLossCommand.IsExecuteDisabled = isExecuteDisabled;
            TestBandwidthCommand.IsExecuteDisabled = isExecuteDisabled;
        }
    }
}
