/*
 * Compares synchronized loggers by value. Two loggers are equal when they are the same reference,
 * or when both are non-null and their name, serial number and address each match under
 * object.Equals. The hash uses only the name, which keeps it consistent with Equals because equal
 * loggers always share a name; loggers that differ only in serial number or address share a bucket
 * but still compare unequal.
 */
using System;
using System.Collections.Generic;
using Qualefen.Chp.Communication.Offload;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// Compares equality between two ISynchronizedLogger instances, checking the name, serial number, and address
    /// </summary>
    public class ISynchronizedLoggerComparer : IEqualityComparer<ISynchronizedLogger>
    {
        /// <summary>
        /// A shared instance of this comparer.
        /// </summary>
        public static readonly ISynchronizedLoggerComparer Instance = new ISynchronizedLoggerComparer();

        /// <see cref="IEqualityComparer{ISynchronizedLogger}.Equals(ISynchronizedLogger, ISynchronizedLogger)"/>
        public bool Equals(ISynchronizedLogger x, ISynchronizedLogger y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }

            // Both-null was already handled by the reference check, so reaching here with one null
            // side means a null against a non-null logger and yields false.
            var result = !object.ReferenceEquals(x, null) && !object.ReferenceEquals(y, null);

            if (result)
            {
                result &= object.Equals(x.Name, y.Name);
                result &= object.Equals(x.SerialNumber, y.SerialNumber);
                result &= object.Equals(x.Address, y.Address);
            }

            return result;
        }

        /// <see cref="IEqualityComparer{ISynchronizedLogger}.GetHashCode(ISynchronizedLogger)"/>
        public int GetHashCode(ISynchronizedLogger obj)
        {
            if (obj == null)
            {
                // Unlike Equals, which accepts null arguments, hashing a null logger is rejected.
                throw new ArgumentNullException("obj");
            }

            var name = obj.Name;
            // A logger with a null name hashes to 0, which object.Equals treats as matching
            // another null name.
            return name == null ? 0 : name.GetHashCode();
        }
    }
}
