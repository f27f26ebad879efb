using DordaVio.Toolset.Ethernet.States;
using System;
using System.IO;
using Qualefen.Chp.Communication;

namespace DordaVio.Toolset.Ethernet.DataSets
{
   /// <summary>
   /// Defines the data set retrieval, comprising a synchronous API.
   /// </summary>
   [Obsolete("Use <see cref=\"IDataSetRetrievalService\" /> instead.")]
   public interface IRetrieveDataSetService : IDisposable
   {
      /// <summary>
      /// Retrievives the specified <paramref name="name"/> data set in an asynchronous fashion.
      /// </summary>
      /// <param name="name">
      /// The name of the data set.
      /// </param>
      /// <param name="callback">
      /// The callback, the caller, to update with the progress.
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <para><paramref name="name"/> is <see langword="null"/>.</para>
      /// </exception>
      [Obsolete("Use <see cref=\"IDataSetRetrievalService.RetrieveDataSet(string, Action{RetrievingDataSetState, Stream, bool})\" /> instead.")]
      void RetrieveDataSet(string name, Action<RetrievingDataSetState, Stream, OSError> callback);

      /// <summary>
      /// Reads the specified <paramref name="name"/> data set file in an asynchronous fashion
      /// from the device with the specified <paramref name="deviceName"/>.
      /// </summary>
      /// <param name="name">
      /// The name of the data set.
      /// </param>
      /// <param name="callback">
      /// The callback, the caller, to update with the progress.
      /// </param>
      /// <param name="deviceName">
      /// The name of the device to retrieve the data set from.
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <para><paramref name="name"/> is <see langword="null"/>.</para>
      /// </exception>
      [Obsolete("Use <see cref=\"IDataSetRetrievalService.RetrieveDataSet(string, Action{RetrievingDataSetState, Stream, bool}, string)\" /> instead.")]
      void RetrieveDataSet(string name, Action<RetrievingDataSetState, Stream, OSError> callback, string deviceName);
   }
}
