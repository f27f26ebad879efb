/*
 * Sends and receives typed messages over a TCP connection where every message starts with a header
 * of fixed byte length, acting as that connection's handler. Incoming bytes arrive through
 * OnReadData. Once the header is complete, the callback reads the payload size from it and the
 * connection's buffer is grown to the full message length. When that many bytes are in, the
 * callback deserializes and processes the message. Outgoing messages wait in a queue that GetData
 * drains one per call, serializing each through the callback; once a final message has been queued
 * and the queue is empty, the callback is told instead. Three locks guard shutdown, the queue and
 * the connection, always taken in that order; Detach hands the connection off and Dispose releases
 * it, after which Connect, Accept, Detach and OnReadData throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;
using DordaVio.Sockets;

namespace DordaVio.Toolset.Telemetry.Service
{
   /// <summary>
   /// A TCP message handler that works with fixed-size headers.
   /// </summary>
   /// <typeparam name="TMessage">The type of messages to be handled.</typeparam>
   public sealed class FixedHeaderTcpMessagingHandler<TMessage> : IDisposable, ITcpConnectionHandler
   {
      /// <summary>
      /// Creates a new <see cref="FixedHeaderTcpMessagingHandler{TMessage}"/> object.
      /// </summary>
      /// <param name="callback">The callback that is used by the handler.</param>
      /// <param name="logSource">The value to use when adding entries to <see cref="Log"/>.</param>
      /// <param name="timeoutMilliseconds">The communications timeout value, in milliseconds.</param>
      /// <param name="fixedHeaderSize">The size of message headers.</param>
      /// <param name="isFirstConnectionAttempt">Whether this is the first attempt to connect to a server.</param>
      public FixedHeaderTcpMessagingHandler(IFixedHeaderTcpMessagingConnectionCallback<TMessage> callback, string logSource, int timeoutMilliseconds, int fixedHeaderSize, bool isFirstConnectionAttempt)
      {
         m_callback = callback;
         m_fixedHeaderSize = fixedHeaderSize;
         m_logSource = logSource;

         // Passing this object as the handler routes the connection's reads and writes to the
         // ITcpConnectionHandler members below. The header size is passed on as well.
         m_connection = new TcpConnection(this, callback, logSource, timeoutMilliseconds, fixedHeaderSize, isFirstConnectionAttempt);
      }

      /// <summary>
      /// Implements the <see cref="IDisposable"/> pattern.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
         /* CA1063 requires us to check whether to call a base classes's Dispose but because we
          * don't support inheritence, we do not have to include the check */
      }

      // CA1816 is not relevant because we have an internal Dispose() implementation (which is better for inheriting classes)
      [SuppressMessage("Microsoft.Usage", "CA1816:Dispose methods should call SuppressFinalize", Justification = "It does, in the Dispose() method that takes no parameters")]
      private void Dispose(bool disposing)
      {
         /* CA1063 requires that when 'isDisposed' is false, no fields may be accessed/methods invoked, however because we
          * do not implement finalization, the value of 'isDisposed' will always be false */

         if (disposing == true)
         {
            // The shutdown lock is held for the whole teardown. While it is held, QueueMessage's
            // TryEnter fails and logs a warning rather than waiting. The connection lock is nested
            // inside it, matching the order QueueMessage uses.
            lock (m_shutdownLock)
            {
               lock (m_connectionLock)
               {
                  // The connection is null after an earlier Dispose or Detach, so repeated calls
                  // do nothing.
                  if (m_connection != null)
                  {
                     m_connection.Dispose();
                     // Clearing the reference makes later Connect, Accept and Detach calls throw.
                     // QueueMessage then only enqueues and no longer starts writing.
                     m_connection = null;
                  }
               }
            }
         }
      }

      /// <summary>
      /// Connect to a server.
      /// </summary>
      /// <param name="server">The address to  connect to.</param>
      /// <exception cref="InvalidOperationException">Underlying connection has been detached.</exception>
      public void Connect(System.Net.IPEndPoint server)
      {
         // Holding the connection lock stops Detach or Dispose from nulling the connection between
         // the check and the call.
         lock (m_connectionLock)
         {
            if (m_connection == null)
            {
               throw new InvalidOperationException("The connection has been detached from this handler");
            }

            m_connection.Connect(server);
         }
      }

      /// <summary>
      /// Attempts to accept a connection request.
      /// </summary>
      /// <param name="listeningSocket">The socket to accept the connection with.</param>
      /// <exception cref="InvalidOperationException">Underlying connection has been detached.</exception>
      public void Accept(ListeningSocket listeningSocket)
      {
         // Same guard as Connect: the connection can't be detached or disposed while the accept is
         // started.
         lock (m_connectionLock)
         {
            if (m_connection == null)
            {
               throw new InvalidOperationException("The connection has been detached from this handler");
            }

            m_connection.Accept(listeningSocket);
         }
      }

      /// <summary>
      /// Detaches the <see cref="Telemetry.Service.TcpConnection"/> from the <see cref="FixedHeaderTcpMessagingHandler{TMessage}"/> so it can be used for communication.
      /// </summary>
      public TcpConnection Detach()
      {
         TcpConnection connection;

         lock (m_connectionLock)
         {
            if (m_connection == null)
            {
               throw new InvalidOperationException("The connection has been detached from this handler");
            }
            connection = m_connection;
            // The connection's handler is unset before it is handed out. From then on this object
            // has no connection, so messages queued here are never written through it.
            connection.SetHandler(null);
            m_connection = null;
         }

         return connection;
      }

      /// <summary>
      /// Queues a message for sending to a remote client/server.
      /// </summary>
      /// <param name="message">The message to send.</param>
      public void QueueMessage(TMessage message)
      {
         // Queued as an ordinary message, so more messages may follow it.
         QueueMessage(message, isFinalMessage: false);
      }

      /// <summary>
      /// Queues a final message for sending to a remote client/server.
      /// </summary>
      /// <param name="message">The message to send.</param>
      public void QueueFinalMessage(TMessage message)
      {
         // Once this is queued, every later QueueMessage or QueueFinalMessage call is rejected
         // with a warning.
         QueueMessage(message, isFinalMessage: true);
      }

      private void QueueMessage(TMessage message, bool isFinalMessage)
      {
         // A null message is refused because GetData treats a null dequeued value as "nothing to
         // send". The warning paths also call GetType on it.
         if (message == null)
         {
            throw new ArgumentNullException("message");
         }

         // TryEnter doesn't block. If Dispose currently holds the shutdown lock, the message is
         // dropped and a warning logged instead of waiting for teardown to finish.
         if (System.Threading.Monitor.TryEnter(m_shutdownLock))
         {
            try
            {
               lock (m_outgoingMessagesLock)
               {
                  // The flag is set only once and nothing shown clears it, so after a final
                  // message the handler accepts nothing more.
                  if (m_finalMessageQueued == false)
                  {
                     if (isFinalMessage == true)
                     {
                        m_finalMessageQueued = true;
                     }
                     // The message is enqueued before StartWriting is called, so the write that
                     // follows finds it when it asks GetData for data.
                     m_outgoingMessages.Enqueue(message);

                     // The connection lock is taken inside the queue lock. Dispose takes the
                     // connection lock only under the shutdown lock, which this method already
                     // holds, so the ordering can't deadlock with it.
                     lock (m_connectionLock)
                     {
                        if (m_connection != null)
                        {
                           m_connection.StartWriting();
                        }
                     }
                  }
                  else
                  {
                     AddLogEntry(Severity.Warning, "Failed to queue '{0}' message (the final message has already been queued)", message.GetType().Name);
                  }
               }
            }
            finally
            {
               System.Threading.Monitor.Exit(m_shutdownLock);
            }
         }
         else
         {
            AddLogEntry(Severity.Warning, "Failed to queue '{0}' message (shutting down)", message.GetType().Name);
         }
      }

      /// <summary>
      /// Clears the message queue. Call this before queuing the final message and it'll just send that and nothing else.
      /// </summary>
      public void ClearMessageQueue()
      {
         // Only the queue is emptied; the final-message flag stays as it was. If a final message
         // was already queued, it is discarded too, and the next GetData with an empty queue
         // reports the final message as sent.
         lock (m_outgoingMessagesLock)
         {
            m_outgoingMessages.Clear();
         }
      }

      private void AddLogEntry(Severity severity, string description, params object[] parameterValues)
      {
         Log.Add(severity, m_logSource, description, parameterValues);
      }

      /// <summary>
      /// Stores a read-only <see cref="IFixedHeaderTcpMessagingConnectionCallback{TMessage}"/>.
      /// </summary>
      private readonly IFixedHeaderTcpMessagingConnectionCallback<TMessage> m_callback;
      /// <summary>
      /// Stores a read-only <see cref="Int32"/>.
      /// </summary>
      private readonly int m_fixedHeaderSize;
      /// <summary>
      /// Stores a read-only <see cref="String"/>.
      /// </summary>
      private readonly string m_logSource;
      /// <summary>
      /// Stores a read-only <see cref="Queue{TMessage}"/>.
      /// </summary>
      private readonly Queue<TMessage> m_outgoingMessages = new Queue<TMessage>();
      /// <summary>
      /// Stores a read-only <see cref="System.Object"/>.
      /// </summary>
      private readonly object m_outgoingMessagesLock = new object();
      /// <summary>
      /// Stores a <see cref="Boolean"/> value.
      /// </summary>
      private bool m_finalMessageQueued = false;
      /// <summary>
      /// Stores a <see cref="TcpConnection"/>.
      /// </summary>
      private TcpConnection m_connection;
      /// <summary>
      /// Stores a <see cref="System.Object"/>.
      /// </summary>
      private object m_connectionLock = new object();
      /// <summary>
      /// Stores a <see cref="System.Object"/>.
      /// </summary>
      private object m_shutdownLock = new object();

      /// <summary>
      /// Checks for and handles any incomming data.
      /// </summary>
      /// <param name="buffer">The buffer containing the read data.</param>
      /// <param name="bytesRead">The number of bytes in the incomming message, including the length header.</param>
      /// <param name="bufferSize">The size of the buffer.</param>
      /// <returns>True when the message has been completed. No further processing is required at this time.</returns>
      bool ITcpConnectionHandler.OnReadData(byte[] buffer, int bytesRead, int bufferSize)
      {
         // Unlike the public methods, this check is made without the connection lock.
         if (m_connection == null)
         {
            throw new InvalidOperationException("The connection has been detached from this handler");
         }

         // Returning false tells the caller the message isn't complete yet, so it keeps reading
         // into the same buffer.
         bool finishedProcessing = false;

         // Until the whole header has arrived nothing can be parsed, so partial headers just
         // return false.
         if (bytesRead >= m_fixedHeaderSize)
         {
            // The header is parsed only when the byte count equals the header size exactly. For
            // example, with an 8-byte header and a payload size of 100, bufferSize becomes 108.
            // Later calls then see bytesRead grow toward 108, and this branch is skipped.
            if (bytesRead == m_fixedHeaderSize)
            {
               // The stream wraps the entire buffer read-only, starting at offset zero, so the
               // callback reads the header from its first byte.
               using (Stream stream = new MemoryStream(buffer, false))
               {
                  ByteReader reader = new ByteReader(stream, true);
                  int payloadSize = m_callback.GetPayloadSize(reader);

                  // Rejects negative sizes and sizes whose sum with the header would overflow an
                  // Int32. With bytesRead 8, any payload above int.MaxValue minus 8 fails here.
                  if (payloadSize < 0 || payloadSize > int.MaxValue - bytesRead)
                  {
                     throw new InvalidDataException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid payload size in message header: {0}", payloadSize));
                  }
                  
                  // set the new buffer size to read the entire message
                  bufferSize = bytesRead + payloadSize;
                  // The connection's incoming buffer is grown so that the remaining payload bytes
                  // can be read into it.
                  m_connection.ResizeIncomingBuffer(bufferSize);
               }
            }

            // With a payload size of 0, bufferSize equals the header size, so the message
            // completes on the same call that parsed its header.
            if (bytesRead == bufferSize)
            {
               TMessage message = default(TMessage);

               // we have read the complete message, deserialize it and process it
               using (Stream stream = new MemoryStream(buffer, false))
               {
                  ByteReader reader = new ByteReader(stream, true);
                  // Deserialization again starts at offset zero, so the callback is handed the
                  // header as well as the payload.
                  message = m_callback.DeserializeMessage(reader);
               }

               // The flag is set before processing. If ProcessIncomingMessage throws, the
               // exception propagates to the caller instead of returning a value.
               finishedProcessing = true;
               // The message is processed on the thread that delivered the read, after the stream
               // has been closed.
               m_callback.ProcessIncomingMessage(message);
            }
         }

         return finishedProcessing;
      }

      byte[] ITcpConnectionHandler.GetData()
      {
         bool noMessageReady = false;
         TMessage message = default(TMessage);

         lock (m_outgoingMessagesLock)
         {
            // Messages leave in the order they were queued. A non-empty queue always takes
            // priority over reporting the final message as sent.
            if (m_outgoingMessages.Any())
            {
               // we are sending an outgoing message
               message = m_outgoingMessages.Dequeue();
            }
            else if (m_finalMessageQueued == true)
            {
               // the final message has been sent and no more messages are expected, so close the connection
               noMessageReady = true;
            }
         }

         // Null is returned when nothing is queued and no final message is pending. It is also
         // returned after OnFinalMessageSent has been raised.
         byte[] data = null;

         if (message != null)
         {
            // Serialization runs outside the queue lock, so other threads can keep queuing while a
            // message is encoded.
            data = SerializeMessage(message);
         }
         else if (noMessageReady == true)
         {
            // Runs every time GetData is called with an empty queue after a final message was
            // queued. It is called outside the queue lock.
            m_callback.OnFinalMessageSent();
         }

         return data;
      }

      /// <summary>
      /// Serializes an outgoing message.
      /// </summary>
      /// <param name="message">The message.</param>
      /// <returns>The serialized message.</returns>
      private byte[] SerializeMessage(TMessage message)
      {
         byte[] data;

         // The writer is created with leaveOpen so that the memory stream stays usable until
         // ToArray has copied its contents.
         using (MemoryStream memoryStream = new MemoryStream())
         {
            ByteWriter writer = new ByteWriter(memoryStream, leaveOpen: true);
            m_callback.SerializeMessage(writer, message);

            // ToArray copies everything written into the memory stream, regardless of the stream's
            // position. The returned array therefore holds exactly the bytes written through the
            // writer.
            data = memoryStream.ToArray();
         }

         return data;
      }
   }
}
