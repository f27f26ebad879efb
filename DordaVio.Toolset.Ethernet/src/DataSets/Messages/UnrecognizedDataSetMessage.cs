/*
 * Stands for a dataset message that could not be matched to a known kind. It only supplies a
 * description, and both serialization members throw NotSupportedException, so it cannot be sent.
 */
using System;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    public class UnrecognizedDataSetMessage : DataSetMessage
    {
        public UnrecognizedDataSetMessage()
        {
        }

        protected override void SerializeBody(ByteWriter writer)
        {
            throw new NotSupportedException();
        }

        protected override string GetCommandToken()
        {
            throw new NotSupportedException();
        }

        internal override string Description
        {
            get { return "Unrecognized dataset"; }
        }
    }
}
