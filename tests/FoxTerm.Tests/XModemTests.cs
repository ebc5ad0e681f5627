/*
 * Tests an XMODEM send from a serial session window to a receiver written here, over a pair of
 * linked ptys made by socat. The session opens one end; the test reads and replies on the other
 * through separate read and write streams. The receiver sends 'C', then reads 133-byte packets
 * (SOH, block number, its complement, 128 data bytes and two check bytes), ACKs each one, and
 * stops at EOT. 300 bytes of data give three blocks, the last padded.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace FoxTerm.Tests;

/// <summary>An XMODEM send from a serial session window to a receiver on the other end of a socat pty pair.</summary>
public class XModemTests
{
    [Fact]
    public void XmodemSendReachesTheReceiverAndCompletes()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "foxterm-xmodem-" + Guid.NewGuid().ToString("N"))).FullName;
        string device = Path.Combine(folder, "ttyA"), peerPath = Path.Combine(folder, "ttyB"), file = Path.Combine(folder, "data.bin");
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={device} pty,raw,echo=0,link={peerPath}") { UseShellExecute = false });
        using var parent = new Form { IsMdiContainer = true };
        try
        {
            // socat creates the pty links asynchronously, so the test waits until both paths
            // exist.
            TelnetSession.Until(() => File.Exists(device) && File.Exists(peerPath));
            // Values are i*7 truncated to a byte, so the data is not all one repeated value.
            byte[] content = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, content);
            var data = new COMData();
            data.SetConn(COMData.ELEM_NAME_PORT, device);
            data.SetConn(COMData.ELEM_NAME_BAUD, "115200");
            parent.Show();
            var child = new MDIChildCOM(parent);
            child.Show();
            child.OpenSession(data);
            Assert.True(child.isConnectionOpen());
            // Separate streams: Mono's FileStream writes its unread read buffer back with a write.
            using var peer = new FileStream(peerPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reply = new FileStream(peerPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);

            // The receiver task starts only after sendFile returns, then sends the 'C' that opens
            // the transfer.
            new XModem(child).sendFile(file);
            var received = new List<byte>();
            var receiver = Task.Run(() =>
            {
                reply.WriteByte((byte)'C');
                reply.Flush();
                for (int block = 1; ; block++)
                {
                    int first = peer.ReadByte();
                    if (first == XModemSender.EOT) break;
                    byte[] packet = new byte[133];
                    packet[0] = (byte)first;
                    for (int read = 1; read < 133;) read += peer.Read(packet, read, 133 - read);
                    // The block number starts at 1 and is cast to a byte, with its ones'
                    // complement next to it.
                    Assert.Equal(new byte[] { XModemSender.SOH, (byte)block, (byte)~block }, packet.Take(3));
                    received.AddRange(packet.Skip(3).Take(128));
                    reply.WriteByte(XModemSender.ACK);
                    reply.Flush();
                }
                // This last ACK answers the EOT.
                reply.WriteByte(XModemSender.ACK);
                reply.Flush();
            });
            Assert.True(receiver.Wait(20000));
            // Waits for the child's m_haultRemoteHostPrinting field to turn false again after the
            // transfer.
            TelnetSession.Until(() => !child.m_haultRemoteHostPrinting);
            Assert.Equal(content, received.Take(300));
            // The short last block is padded to its end.
            Assert.Equal(Enumerable.Repeat((byte)0x1A, 84), received.Skip(300));
        }
        finally
        {
            parent.Close();
            // socat is killed before the folder holding its pty links is deleted.
            socat.Kill();
            Directory.Delete(folder, true);
        }
    }
}
