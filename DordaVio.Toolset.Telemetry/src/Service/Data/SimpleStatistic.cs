/*
 * A Statistic whose value is simply whatever SetValue receives; when UpdateClients asks for
 * logging, the current value goes straight into the base buffer unchanged.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Telemetry.Properties;
using DordaVio.Toolset.Telemetry.Service.ChannelDataBlocks;

namespace DordaVio.Toolset.Telemetry.Service.Data
{
    internal sealed class SimpleStatistic : Statistic
    {
        public SimpleStatistic(Quantity quantity)
            : base(quantity)
        {
        }

        /// <summary>
        /// Without a quantity, the statistic is dimensionless with an empty user unit.
        /// </summary>
        public SimpleStatistic()
            : base(String.Empty)
        {
        }

        protected override void OnNewLoggingValue(double value)
        {
            AddLoggedValue(value);
        }

        public override void SetValue(double value)
        {
            Value = value;
        }
    }
}
