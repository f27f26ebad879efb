/*
 * Marks outings on the device as deleted. For each outing not yet marked for deletion, it sends a
 * StoreDataSetMessage through the parent OffloadJobQueue that writes a short ASCII text into a
 * "done" file named from the outing number. Each response status is checked, and progress advances
 * per outing. In scrutineering mode the work runs only when feature 6 is licensed; otherwise the
 * job is cancelled without sending anything.
 */
#region using

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Qualefen.Chp.Communication.Offload.Messages;

using DordaVio.Toolset.Components;

#endregion

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class DeleteOutingsJob : TcpOffloadJob
    {
        private IEnumerable<Toolset.Offload.IOuting> m_outingList;
        private readonly bool m_isScrutineering;
        /// <summary>
        /// Feature identifier passed to ObtainFeature to check the scrutineering licence.
        /// </summary>
        private const int s_scrutineeringFeature = 6;

        public DeleteOutingsJob(IEnumerable<Toolset.Offload.IOuting> outingList, bool isScrutineering)
        {
            if (outingList == null)
            {
                throw new ArgumentNullException("outingList");
            }

            m_outingList = outingList;
            m_isScrutineering = isScrutineering;
        }

        protected override void Run()
        {
            // The feature is obtained and disposed on every run, even when scrutineering is off
            // and its licence is not consulted.
            using (IFeature licence = ComponentManager.Instance.ObtainFeature(s_scrutineeringFeature))
            {
                if (!m_isScrutineering || licence.IsLicensed)
                {
                    try
                    {
                        int progressIncrement = 0;
                        // The total counts every outing, marked ones included, so skipped outings
                        // leave progress short of 100. For example, 4 outings with 1 marked gives
                        // 25, 50, 75. With no outings the loop body never runs, so there is no
                        // division by zero.
                        int totalCount = m_outingList.Count();

                        // Each element is cast to Outing; any other IOuting implementation throws
                        // InvalidCastException, which the handler below does not catch.
                        foreach (Outing outing in m_outingList.Where(o => !o.IsMarkedForDeletion))
                        {
                            StoreDataSetMessage deleteCommand = new StoreDataSetMessage();

                            deleteCommand.FullPath = OutingFileInfoDecoder.CreateDoneFileName(outing.OutingNumber,
                                                                                               m_isScrutineering);

                            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                            deleteCommand.SetDataSetData(encoding.GetBytes(string.Format(CultureInfo.InvariantCulture,
                                                                                         "Delete Outing {0}",
                                                                                         outing.OutingNumber)));

                            StoreDataSetResponseMessage response = ((OffloadJobQueue)ParentQueue).RunCommand<StoreDataSetResponseMessage>(deleteCommand, this);
                            // Result ends up holding the response for the last outing sent.
                            Result = response;

                            // A null response or any status other than this exact text raises
                            // OnAborted; the loop still moves on to the next outing.
                            if (response == null || response.Status != "File written OK")
                            {
                                OnAborted(EventArgs.Empty);
                            }

                            progressIncrement++;
                            Progress = (progressIncrement*100)/totalCount;
                        }

                        OnCompleted(EventArgs.Empty);
                    }
                    catch (InvalidOperationException exception)
                    {
                        Exception = exception;
                        Cancel();
                    }
                }
                else
                {
                    // Scrutineering was requested but the feature is not licensed.
                    Cancel();
                }
            }
        }
    }
}
