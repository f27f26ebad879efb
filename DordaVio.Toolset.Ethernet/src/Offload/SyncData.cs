/*
 * Settable record of one synchronized logger parsed from the device's sync file: outing number,
 * logger name, serial number, IP address, prime and remote times, remote outing and remote GUID.
 */
using System;
using System.Net;
using Qualefen.Chp.Communication.Offload;

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class SyncData : ISynchronizedLogger
    {
        #region Properties
        public int       OutingNumber { get; set; }
        public string    Name         { get; set; }
        public int       SerialNumber { get; set; }
        public IPAddress Address      { get; set; }
        public DateTime  PrimeTime    { get; set; }
        public DateTime  RemoteTime   { get; set; }
        public int       RemoteOuting { get; set; }
        public Guid      RemoteGuid   { get; set; }
        #endregion
    }
}
