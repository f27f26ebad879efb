using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace DordaVio.CodeLoading.Tests
{
	public class TftpServerTests : IDisposable, IFileStreamProvider
	{
		private readonly byte[] m_file = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7 % 251)).ToArray();
		private readonly TftpServer m_server;
		private readonly UdpClient m_client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private IPEndPoint m_serverEndPoint;

		public TftpServerTests()
		{
			m_client.Client.ReceiveTimeout = 5000;
			m_server = new TftpServer(this);
			m_server.Progress += (s, e) => { };
			m_server.Start(new IPEndPoint(IPAddress.Loopback, 0));
			m_serverEndPoint = m_server.LocalEndPoint;
		}

		public void Dispose()
		{
			m_server.Dispose();
			m_client.Close();
		}

		public Stream OnGetFileStream(string fileName, string mode)
		{
			return fileName == "fw.elf" ? new MemoryStream(m_file) : null;
		}

		[Fact]
		public void ReadRequestReturnsTheWholeFileWithOptionsNegotiated()
		{
			Send(1, "fw.elf\0octet\0blksize\0" + "1024\0timeout\0" + "2\0tsize\0" + "0\0");
			var oack = Receive();
			Assert.Equal(6, Opcode(oack));
			var fields = Encoding.ASCII.GetString(oack, 2, oack.Length - 2).TrimEnd('\0').Split('\0');
			var options = Enumerable.Range(0, fields.Length / 2).ToDictionary(i => fields[2 * i], i => fields[2 * i + 1]);
			Assert.Equal("1024", options["blksize"]);
			Assert.Equal("2", options["timeout"]);
			// tsize is echoed as the client sent it.
			Assert.Equal("0", options["tsize"]);

			var received = new List<byte>();
			ushort block = 0;
			byte[] data;
			do
			{
				Send(4, block);
				data = Receive();
				Assert.Equal(3, Opcode(data));
				block++;
				Assert.Equal(block, (ushort)((data[2] << 8) | data[3]));
				received.AddRange(data.Skip(4));
			}
			while (data.Length - 4 == 1024);
			Send(4, block);

			Assert.Equal(3, block);
			Assert.Equal(m_file, received.ToArray());
		}

		[Fact]
		public void ServerIsNoLongerSendingOnceTheLastBlockIsAcknowledged()
		{
			Send(1, "fw.elf\0octet\0");
			byte[] data;
			do
			{
				data = Receive();
				Send(4, (ushort)((data[2] << 8) | data[3]));
			}
			while (data.Length - 4 == 512);

			Assert.True(System.Threading.SpinWait.SpinUntil(() => !m_server.IsSending, 5000));
		}

		private void Send(ushort opcode, string body)
		{
			var packet = new byte[] { (byte)(opcode >> 8), (byte)opcode }.Concat(Encoding.ASCII.GetBytes(body)).ToArray();
			m_client.Send(packet, packet.Length, m_serverEndPoint);
		}

		private void Send(ushort opcode, ushort block)
		{
			var packet = new byte[] { (byte)(opcode >> 8), (byte)opcode, (byte)(block >> 8), (byte)block };
			m_client.Send(packet, packet.Length, m_serverEndPoint);
		}

		private byte[] Receive()
		{
			IPEndPoint from = null;
			return m_client.Receive(ref from);
		}

		private static int Opcode(byte[] packet)
		{
			return (packet[0] << 8) | packet[1];
		}
	}
}
