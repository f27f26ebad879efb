/*
 * Declares a cache that looks up component names by product number, filled through Add, with an
 * update event.
 */
using System;

namespace DordaVio.Toolset.Metadata
{
    public interface IFirmwareComponentCache
    {
        string ObtainComponentNameFromProductNumber(string productNumber);

        event EventHandler CacheUpdated;

        void Add(string productNumber, string componentName);
    }
}
