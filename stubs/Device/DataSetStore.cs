// Part of the device stand-in (see Program.cs): the data sets it holds in memory and its answers
// to the data set messages of Qualefen.Chp.Communication.DataSets.Messages.

using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets.Messages;

namespace Stubs.Device
{
    /// <summary>
    /// Plain, dynamic, protected, protected dynamic and protected learnt data sets are kept apart,
    /// by kind and name. A dynamic data set has a patching token and a working copy: duplicate
    /// copies the live data into it, patch writes into it, read returns it, swap makes it live and
    /// restore copies the live data back.
    /// </summary>
    internal sealed class DataSetStore
    {
        private const string s_plain = "", s_dynamic = "DYN", s_protected = "PROT", s_protectedDynamic = "PROT DYN", s_protectedLearnt = "PROT NV";

        private readonly Dictionary<string, byte[]> m_dataSets = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private readonly Dictionary<string, Guid> m_tokens = new Dictionary<string, Guid>(StringComparer.Ordinal);
        private readonly Dictionary<string, byte[]> m_workingCopies = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        private static string Key(string kind, string name)
        {
            return kind + "/" + name;
        }

        private static string Kind(DataSetMessage message)
        {
            switch (message)
            {
                case StoreProtectedLearntDataSetMessage _:
                case RetrieveProtectedLearntDataSetMessage _:
                case DeleteProtectedLearntDataSetMessage _:
                    return s_protectedLearnt;
                case StoreProtectedDynamicDataSetMessage _:
                case RetrieveProtectedDynamicDataSetMessage _:
                case CheckProtectedDynamicDataSetMessage _:
                case DeleteProtectedDynamicDataSetMessage _:
                    return s_protectedDynamic;
                case StoreProtectedDataSetMessage _:
                case RetrieveProtectedDataSetMessage _:
                case CheckProtectedDataSetMessage _:
                case DeleteProtectedDataSetMessage _:
                    return s_protected;
                case StoreDynamicDataSetMessage _:
                case RetrieveDynamicDataSetMessage _:
                case CheckDynamicDataSetMessage _:
                    return s_dynamic;
                default:
                    return s_plain;
            }
        }

        /// <summary>
        /// Returns the answer to a request, or null for messages a device does not answer.
        /// </summary>
        public DataSetMessage Handle(DataSetMessage message)
        {
            var kind = Kind(message);
            byte[] data;
            switch (message)
            {
                case StoreDataSetMessage store:
                    data = store.GetData() ?? new byte[0];
                    m_dataSets[Key(kind, store.DataSetName)] = data;
                    return new StoredDataSetMessage { DataSetName = store.DataSetName, BytesWritten = data.Length, ErrorCode = OSError.None };
                case RetrieveDataSetMessage retrieve:
                    var retrieved = new RetrievedDataSetMessage { DataSetName = retrieve.DataSetName };
                    retrieved.ErrorCode = m_dataSets.TryGetValue(Key(kind, retrieve.DataSetName), out data) ? OSError.None : OSError.FileNotFound;
                    retrieved.SetData(data ?? new byte[0]);
                    return retrieved;
                case CheckDataSetMessage check:
                    var found = m_dataSets.TryGetValue(Key(kind, check.DataSetName), out data);
                    return new CheckedDataSetMessage { DataSetName = check.DataSetName, ErrorCode = found ? OSError.None : OSError.FileNotFound, Checksum = found ? Crc32.HashToUInt32(data) : 0 };
                case DeleteProtectedDataSetMessage delete:
                    return new DeletedProtectedDataSetMessage { DataSetName = delete.DataSetName, ErrorCode = m_dataSets.Remove(Key(kind, delete.DataSetName)) ? OSError.None : OSError.FileNotFound };
                case DeleteAllDynamicDataSetsMessage _:
                    DeleteAll(s_dynamic);
                    m_tokens.Clear();
                    m_workingCopies.Clear();
                    return new DeletedAllDataSetsMessage { ErrorCode = OSError.None };
                case DeleteAllDataSetsMessage _:
                    DeleteAll(s_plain);
                    return new DeletedAllDataSetsMessage { ErrorCode = OSError.None };
                case GetDataSetGuidMessage get:
                    Guid token;
                    m_tokens.TryGetValue(get.DataSetName, out token);
                    return new DataSetGuidMessage { DataSetName = get.DataSetName, Token = token, ErrorCode = IsDynamic(get.DataSetName) ? OSError.None : OSError.FileNotFound };
                case SetDataSetGuidMessage set:
                    // A device holds its dynamic data sets from the start, so marking one that
                    // was never written makes it, empty.
                    if (!IsDynamic(set.DataSetName))
                    {
                        m_dataSets[Key(s_dynamic, set.DataSetName)] = new byte[0];
                    }
                    m_tokens[set.DataSetName] = set.Token;
                    return new DataSetGuidMessage { DataSetName = set.DataSetName, Token = set.Token, ErrorCode = OSError.None };
                case DuplicateDataSetMessage duplicate:
                    var duplicateError = TokenError(duplicate.DataSetName, duplicate.Token, false);
                    if (duplicateError == OSError.None)
                    {
                        m_workingCopies[duplicate.DataSetName] = (byte[])m_dataSets[Key(s_dynamic, duplicate.DataSetName)].Clone();
                    }
                    return new DuplicatedDataSetMessage { DataSetName = duplicate.DataSetName, ErrorCode = duplicateError, BytesDuplicated = duplicateError == OSError.None ? m_workingCopies[duplicate.DataSetName].Length : 0, DiagnosticData = new byte[0] };
                case ReadDataSetMessage read:
                    var readError = TokenError(read.DataSetName, read.Token, true);
                    return new ReadDataSetDoneMessage { DataSetName = read.DataSetName, ErrorCode = readError, Data = readError == OSError.None ? m_workingCopies[read.DataSetName] : new byte[0], DiagnosticData = new byte[0] };
                case PatchDataSetMessage patch:
                    var patchError = patch.Offset < 0 ? OSError.InvalidArgument : TokenError(patch.DataSetName, patch.Token, true);
                    if (patchError == OSError.None)
                    {
                        var copy = m_workingCopies[patch.DataSetName];
                        if (copy.Length < patch.Offset + patch.Data.Length)
                        {
                            Array.Resize(ref copy, patch.Offset + patch.Data.Length);
                        }
                        Buffer.BlockCopy(patch.Data, 0, copy, patch.Offset, patch.Data.Length);
                        m_workingCopies[patch.DataSetName] = copy;
                    }
                    return new PatchedDataSetMessage { DataSetName = patch.DataSetName, ErrorCode = patchError, Offset = patch.Offset, BytesWritten = patchError == OSError.None ? patch.Data.Length : 0, DiagnosticData = new byte[0] };
                case SwapDataSetMessage swap:
                    var swapError = TokenError(swap.DataSetName, swap.Token, true);
                    if (swapError == OSError.None)
                    {
                        var live = m_dataSets[Key(s_dynamic, swap.DataSetName)];
                        m_dataSets[Key(s_dynamic, swap.DataSetName)] = m_workingCopies[swap.DataSetName];
                        m_workingCopies[swap.DataSetName] = live;
                    }
                    return new SwappedDataSetMessage { DataSetName = swap.DataSetName, ErrorCode = swapError, DiagnosticData = new byte[0] };
                case RestoreDataSetMessage restore:
                    var restoreError = TokenError(restore.DataSetName, restore.Token, false);
                    if (restoreError == OSError.None)
                    {
                        m_workingCopies[restore.DataSetName] = (byte[])m_dataSets[Key(s_dynamic, restore.DataSetName)].Clone();
                    }
                    return new RestoredDataSetMessage { DataSetName = restore.DataSetName, ErrorCode = restoreError, BytesRestored = restoreError == OSError.None ? m_workingCopies[restore.DataSetName].Length : 0, DiagnosticData = new byte[0] };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the plain data set of that name, or null.
        /// </summary>
        public byte[] Find(string name)
        {
            byte[] data;
            return name != null && m_dataSets.TryGetValue(Key(s_plain, name), out data) ? data : null;
        }

        private bool IsDynamic(string name)
        {
            return m_dataSets.ContainsKey(Key(s_dynamic, name));
        }

        /// <summary>
        /// A dynamic data set must exist and carry the token of the request (and have a working
        /// copy, where one is needed).
        /// </summary>
        private OSError TokenError(string name, Guid token, bool needsWorkingCopy)
        {
            Guid current;
            if (!IsDynamic(name))
            {
                return OSError.FileNotFound;
            }
            if (!m_tokens.TryGetValue(name, out current) || current != token)
            {
                return OSError.PermissionDenied;
            }
            return needsWorkingCopy && !m_workingCopies.ContainsKey(name) ? OSError.NoDataAvailable : OSError.None;
        }

        private void DeleteAll(string kind)
        {
            foreach (var key in m_dataSets.Keys.Where(k => k.StartsWith(kind + "/", StringComparison.Ordinal)).ToList())
            {
                m_dataSets.Remove(key);
            }
        }
    }
}
