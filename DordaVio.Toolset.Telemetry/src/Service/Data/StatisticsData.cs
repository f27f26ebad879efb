namespace DordaVio.Toolset.Telemetry.Service.Data
{
    /// <summary>
    /// Represents the data of Statistics channels
    /// </summary>
    internal sealed class StatisticsData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatisticsData"/> class.
        /// </summary>
        public StatisticsData(int amountOfGoodData, int amountOfBadData, int numberOfGoodPackets, int numberOfBadPackets, int status)
        {            
            // Plain counters and a status code, stored exactly as given with no checking.
            AmountOfGoodData = amountOfGoodData;
            AmountOfBadData = amountOfBadData;
            NumberOfGoodPackets = numberOfGoodPackets;
            NumberOfBadPackets = numberOfBadPackets;
            Status = status;
        }

        public int AmountOfGoodData { get; set; }

        public int AmountOfBadData { get; set; }

        public int NumberOfGoodPackets { get; set; }

        public int NumberOfBadPackets { get; set; }

        public int Status { get; set; }
    }
}
