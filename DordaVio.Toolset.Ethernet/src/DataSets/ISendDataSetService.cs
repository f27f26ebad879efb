using System;
using System.IO;
using DordaVio.Toolset.Ethernet.States;

namespace DordaVio.Toolset.Ethernet.DataSets
{
   /// <summary>
   /// Defines the data set send, comprising a synchronous API.
   /// </summary>
   public interface ISendDataSetService : IDisposable
   {
      /// <summary>
      /// Sends the specified <paramref name="dataSet"/> as the specified <paramref name="name"/>
      /// in an asynchronous fashion.
      /// </summary>
      /// <param name="dataSet">
      /// The <see cref="Stream"/> to send.
      /// </param>
      /// <param name="name">
      /// The name to send the stream as.
      /// </param>
      /// <param name="callback">
      /// The callback, the caller, to update with the progress.
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <para><paramref name="dataSet"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="name"/> is <see langword="null"/>.</para>
      /// </exception>
      void SendDataSet(Stream dataSet, string name, Action<SendingDataSetState> callback);

      /// <summary>
      /// Sends the specified <paramref name="dataSet"/> as the specified <paramref name="name"/>
      /// in an asynchronous fashion to the device with the specified <paramref name="deviceName"/>.
      /// </summary>
      /// <param name="dataSet">
      /// The <see cref="Stream"/> to send.
      /// </param>
      /// <param name="name">
      /// The name to send the stream as.
      /// </param>
      /// <param name="callback">
      /// The callback, the caller, to update with the progress.
      /// </param>
      /// <param name="deviceName">
      /// The name of the device to send the data set to.
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <para><paramref name="dataSet"/> is <see langword="null"/>.</para>
      /// <para>-or-</para>
      /// <para><paramref name="name"/> is <see langword="null"/>.</para>
      /// </exception>
      void SendDataSet(Stream dataSet, string name, Action<SendingDataSetState> callback, string deviceName);
   }
}
