/*
 * Holds the system rates a device supports and derives its lowest, highest and maximum synchronous
 * rate from them. The minimum and maximum are computed on first read and cached, with -1 meaning
 * "not yet computed", so SystemRates should be filled before either is read. The synchronous rate
 * falls back to the maximum system rate until a value is assigned.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
  public class DeviceParameters
  {
    public Collection<int> SystemRates
    {
      get
      {
        return m_systemRates;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int MinimumSystemRate
    {
      get
      {
        // Enumerable.Min throws InvalidOperationException when SystemRates is empty, and nothing
        // is cached in that case.
        if (m_minSystemRate < 0)
        {
          m_minSystemRate = SystemRates.Min();
        }
        return m_minSystemRate;
      }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int MaximumSystemRate
    {
      get
      {
        if (m_maxSystemRate < 0)
        {
          m_maxSystemRate = SystemRates.Max();
        }
        return m_maxSystemRate;
      }
    }

    public int MaximumSynchronousRate
    {
      get
      {
        int result = m_maximumSynchronousRate;
        // Example: with rates {100, 200, 400} and no assignment, this returns 400.
        if (!m_isMaximumSynchronousRateSet)
        {
          result = MaximumSystemRate;
        }
        return result;
      }
      set
      {
        m_maximumSynchronousRate = value;
        // Once assigned, the flag stays true, so the fallback to MaximumSystemRate is never used
        // again for this instance.
        m_isMaximumSynchronousRateSet = true;
      }
    }

    public string DataSetContainingSetupGuid { get; set; }

    private int m_maxSystemRate = -1;
    private int m_minSystemRate = -1;
    private bool m_isMaximumSynchronousRateSet = false;
    private int m_maximumSynchronousRate;
    private readonly Collection<int> m_systemRates = new Collection<int>();
  }
}
