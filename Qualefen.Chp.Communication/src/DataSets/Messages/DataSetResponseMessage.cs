namespace Qualefen.Chp.Communication.DataSets.Messages
{
    /// <summary>
    /// Response messages carry the device's OSError result.
    /// </summary>
    public abstract class DataSetResponseMessage : DataSetMessage
    {
        protected DataSetResponseMessage()
        {
        }

        public OSError ErrorCode
        {
            get;
            set;
        }
    }
}
