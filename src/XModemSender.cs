using System.Diagnostics;
using System.IO;

namespace FoxTerm;

/// <summary>Host-driven XMODEM sender usable on a connected byte stream.</summary>
internal sealed class XModemSender
{
    internal const byte SOH = 0x01, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18;
    readonly Action<byte[]> write;
    readonly Func<int, int> read;
    readonly Func<bool> cancelled;

    internal XModemSender(Action<byte[]> write, Func<int, int> read, Func<bool> cancelled)
    {
        this.write = write;
        this.read = read;
        this.cancelled = cancelled;
    }

    void CheckCancel()
    {
        if (cancelled())
            throw new OperationCanceledException();
    }

    /// <summary>
    /// Ignores every byte except ACK, NAK, CAN and 'C', so line noise is skipped within one 3 s
    /// window. Returns -1 on timeout.
    /// </summary>
    int Response()
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < 3000)
        {
            CheckCancel();
            // Passes only the remaining time so the whole call stays near 3 s.
            int value = read((int)(3000 - watch.ElapsedMilliseconds));
            if (value is -1 or ACK or NAK or CAN or 'C')
                return value;
        }
        return -1;
    }

    // Two adjacent CAN bytes are a remote abort. Acknowledge it without
    // emitting our own CAN burst.
    bool RemoteCancelled(int value)
    {
        // A lone CAN followed by anything else is not an abort. It returns false and counts as a
        // missing ACK.
        if (value != CAN || Response() != CAN)
            return false;
        write([ACK]);
        throw new RemoteCancellation();
    }

    sealed class RemoteCancellation : IOException
    {
        internal RemoteCancellation() : base("Transfer cancelled by remote peer.") { }
    }

    internal long Send(Stream source, Action<long, long, int> progress)
    {
        long total = source.Length, sent = 0;
        int retries = 0;
        // A receiver that accepts either mode ('C' vs NAK) picks the checksum
        // style; we follow whichever it offered.
        bool crc = true, synced = false;
        try
        {
            // Up to 5 windows of about 3 s each, so roughly 15 s for the receiver to start.
            for (int attempt = 0; attempt < 5 && !synced; attempt++)
            {
                int value = Response();
                // The return value is ignored. It throws on an abort pair.
                RemoteCancelled(value); // A pair before our first byte.
                if (value is 'C' or NAK)
                {
                    crc = value == 'C';
                    synced = true;
                }
            }
            if (!synced)
                throw new TimeoutException("XMODEM synchronization failed.");

            // Block numbers start at 1 and wrap from 255 to 0 through byte overflow.
            byte number = 1;
            byte[] buffer = new byte[128];
            while (true)
            {
                CheckCancel();
                int read = 0;
                // Fill the full 128 bytes across short stream reads so that only the last packet
                // is short.
                while (read < buffer.Length)
                {
                    int r = source.Read(buffer, read, buffer.Length - read);
                    if (r == 0)
                        break;
                    read += r;
                }
                if (read == 0)
                    break;
                byte[] packet = Packet(buffer, read, number, crc);
                bool confirmed = false;
                // 25 attempts (~75 s at the 3 s response timeout): a slow or
                // buffering receiver stalls with no ACK rather than NAKing, and a
                // premature EOT then makes it accept a truncated file as complete.
                for (int retry = 0; retry < 25 && !confirmed; retry++)
                {
                    CheckCancel();
                    write(packet);
                    int value = Response();
                    RemoteCancelled(value);
                    confirmed = value == ACK;
                    // retries is cumulative for the whole transfer, not per packet.
                    if (!confirmed) { retries++; progress(sent, total, retries); }
                }
                if (!confirmed)
                    throw new TimeoutException("XMODEM packet retry limit exceeded.");
                // Counts file bytes only, not padding.
                sent += read;
                number++;
                progress(sent, total, retries);
            }
            for (int retry = 0; retry < 25; retry++)
            {
                CheckCancel();
                write([EOT]);
                int value = Response();
                RemoteCancelled(value);
                if (value == ACK)
                {
                    progress(sent, total, retries);
                    return sent;
                }
                retries++;
            }
            throw new TimeoutException("XMODEM end-of-transfer was not acknowledged.");
        }
        catch (RemoteCancellation)
        {
            // The receiver already sent a pair — do not send a burst of our own.
            throw;
        }
        catch
        {
            // Cancel the transfer on the receiver's side with a CAN burst.
            try { write([CAN, CAN, CAN]); } catch (Exception) { }
            throw;
        }
    }

    internal static byte[] Packet(byte[] source, int count, byte number, bool crc)
    {
        if (count is < 0 or > 128 || count > source.Length)
            throw new ArgumentOutOfRangeException(nameof(count));
        // 3 header bytes + 128 data bytes + 2 CRC bytes = 133, or + 1 checksum byte = 132.
        byte[] packet = new byte[crc ? 133 : 132];
        packet[0] = SOH;
        packet[1] = number;
        // Complement of the block number, for example 1 gives 0xFE.
        packet[2] = (byte)~number;
        Buffer.BlockCopy(source, 0, packet, 3, count);
        for (int index = 3 + count; index < 131; index++) packet[index] = 0x1A;
        if (crc)
        {
            int checksum = 0;
            // Both checks cover only the 128-byte data area, indices 3–130.
            for (int index = 3; index < 131; index++)
            {
                checksum ^= packet[index] << 8;
                for (int bit = 0; bit < 8; bit++)
                    checksum = ((checksum & 0x8000) != 0 ? (checksum << 1) ^ 0x1021 : checksum << 1) & 0xFFFF;
            }
            // The CRC is sent high byte first.
            packet[131] = (byte)(checksum >> 8);
            packet[132] = (byte)checksum;
        }
        else
        {
            int checksum = 0;
            // The sum is truncated to its low byte.
            for (int index = 3; index < 131; index++) checksum += packet[index];
            packet[131] = (byte)checksum;
        }
        return packet;
    }
}
