/*
 * Splits a Telnet byte stream into plain data and protocol commands, and answers option
 * negotiation, terminal-type requests and window-size updates through a reply callback. Feed keeps
 * its parse position in fields, so a command split across two calls resumes correctly. One lock
 * guards all state, and replies are issued while it is held. SetTerminal supplies the name and
 * size that the TTYPE and NAWS replies carry.
 */
using System.Text;
using FoxTerm.Services;

namespace FoxTerm;

/// <summary>Minimal Telnet server and NVT option negotiator.</summary>
internal sealed class TelnetParser
{
    /// <summary>
    /// Indexed by option byte. remote and local hold options enabled on each side. The rejected
    /// arrays remember refusals so a repeated request is not answered again.
    /// </summary>
    readonly bool[] remote = new bool[256];
    readonly bool[] local = new bool[256];
    readonly bool[] rejectedRemote = new bool[256];
    readonly bool[] rejectedLocal = new bool[256];
    readonly object gate = new();
    /// <summary>
    /// state: 0 data, 1 after IAC, 2 waiting for the option after a verb, 3 inside SB, 4 IAC inside
    /// SB. afterCR is 1 when the previous data byte was CR.
    /// </summary>
    int state, verb, afterCR;
    readonly List<byte> sub = new();
    int subLength;
    /// <summary>
    /// While the name is "UNKNOWN", DO TTYPE and DO NAWS are refused.
    /// </summary>
    string terminalName = "UNKNOWN";
    int columns = 80, rows = 24;

    internal void SetTerminal(string name, int columns, int rows, Action<byte[]> reply)
    {
        // An out-of-range size is ignored entirely, name included.
        if (columns is < 10 or > 512 || rows is < 4 or > 256)
            return;
        lock (gate)
        {
            terminalName = name;
            this.columns = columns;
            this.rows = rows;
            // A new size is sent only after the peer has enabled NAWS.
            if (local[(byte)Tc.NAWS])
                SendSize(reply);
        }
    }

    internal byte[] Feed(byte[] input, int count, Action<byte[]> reply)
    {
        lock (gate)
        {
            List<byte> output = new();
            for (int index = 0; index < count; index++)
            {
                byte value = input[index];
                switch (state)
                {
                    case 0:
                        if (value is (byte)Tc.IAC)
                        {
                            state = 1;
                        }
                        else
                        {
                            // RFC 854: strip the NUL that follows CR unless
                            // binary mode is on.
                            if (afterCR != 1 || value != 0 || remote[(byte)Tc.BINARY])
                                output.Add(value);
                            // Tracks data bytes only; an IAC IAC pair resets it.
                            afterCR = value == (byte)'\r' ? 1 : 0;
                        }
                        break;
                    case 1:
                        if (value is (byte)Tc.IAC)
                        {
                            output.Add((byte)Tc.IAC);
                            state = 0;
                            afterCR = 0;
                        }
                        else if (value is (byte)Tc.WILL or (byte)Tc.WONT or (byte)Tc.DO or (byte)Tc.DONT)
                        {
                            verb = value;
                            state = 2;
                        }
                        else if (value is (byte)Tc.SB)
                        {
                            state = 3;
                            subLength = 0;
                            sub.Clear();
                        }
                        else
                        {
                            // Any other command byte after IAC is consumed and produces no output.
                            state = 0;
                        }
                        break;
                    case 2:
                        // Uses the verb stored from the previous byte, which may have arrived in
                        // an earlier Feed call.
                        Negotiate(input[index], reply);
                        state = 0;
                        break;
                    case 3:
                        // A peer can otherwise mark one option in SB and stream the
                        // rest until process exhaustion. 4 KiB covers our bounded
                        // service replies and rejects a malicious peer promptly.
                        if (++subLength > 4096)
                            throw new IOException("Telnet subnegotiation exceeds the supported size.");
                        // Every byte inside SB counts, including IAC pairs, so the limit applies
                        // to wire size.
                        if (value == (byte)Tc.IAC)
                            state = 4;
                        else
                            sub.Add(value);
                        break;
                    case 4:
                        if (value == (byte)Tc.SE)
                        {
                            state = 0;
                            // Only TTYPE SEND (second byte 1) is answered, with IS (0) and the
                            // ASCII name. Other subnegotiations are dropped.
                            if (sub.Count >= 2 && sub[0] == (byte)Tc.TTYPE && sub[1] == 1
                                && local[(byte)Tc.TTYPE])
                            {
                                List<byte> terminal = [(byte)Tc.IAC, (byte)Tc.SB, (byte)Tc.TTYPE, 0];
                                terminal.AddRange(Encoding.ASCII.GetBytes(terminalName));
                                terminal.AddRange([(byte)Tc.IAC, (byte)Tc.SE]);
                                reply(terminal.ToArray());
                            }
                        }
                        else
                        {
                            // IAC IAC inside SB is a literal byte. Any other byte after IAC except
                            // SE is discarded, and collection continues.
                            if (value == (byte)Tc.IAC)
                                sub.Add((byte)Tc.IAC);
                            state = 3;
                        }
                        break;
                }
            }
            return output.ToArray();
        }
    }

    // Accept binary and suppress-go-ahead both ways, remote echo, and local
    // terminal type and window size once a terminal is known; refuse the rest once.
    void Negotiate(byte option, Action<byte[]> reply)
    {
        // ECHO is accepted only with WILL, so DO ECHO is refused. TTYPE and NAWS are accepted only
        // with DO.
        bool accepted = option is (byte)Tc.BINARY or (byte)Tc.SGA
            || (verb == (byte)Tc.WILL && option == (byte)Tc.ECHO)
            || (verb == (byte)Tc.DO && terminalName != "UNKNOWN" && (option == (byte)Tc.TTYPE || option == (byte)Tc.NAWS));
        if (verb == (byte)Tc.WILL)
        {
            // Replying only on a state change keeps a repeated WILL from producing another DO,
            // which avoids negotiation loops.
            if (accepted && !remote[option])
            {
                remote[option] = true;
                reply([(byte)Tc.IAC, (byte)Tc.DO, option]);
            }
            else if (!accepted && !rejectedRemote[option])
            {
                rejectedRemote[option] = true;
                reply([(byte)Tc.IAC, (byte)Tc.DONT, option]);
            }
        }
        else if (verb == (byte)Tc.WONT)
        {
            if (remote[option])
            {
                remote[option] = false;
                reply([(byte)Tc.IAC, (byte)Tc.DONT, option]);
            }
            // Clearing the refusal lets a later WILL be refused again.
            rejectedRemote[option] = false;
        }
        else if (verb == (byte)Tc.DO)
        {
            if (accepted && !local[option])
            {
                local[option] = true;
                reply([(byte)Tc.IAC, (byte)Tc.WILL, option]);
                // The current size follows the WILL immediately.
                if (option == (byte)Tc.NAWS)
                    SendSize(reply);
            }
            else if (!accepted && !rejectedLocal[option])
            {
                rejectedLocal[option] = true;
                reply([(byte)Tc.IAC, (byte)Tc.WONT, option]);
            }
        }
        else if (verb == (byte)Tc.DONT)
        {
            if (local[option])
            {
                local[option] = false;
                reply([(byte)Tc.IAC, (byte)Tc.WONT, option]);
            }
            rejectedLocal[option] = false;
        }
    }

    void SendSize(Action<byte[]> reply)
    {
        List<byte> size = [(byte)Tc.IAC, (byte)Tc.SB, (byte)Tc.NAWS];
        // Width and height are each two bytes, high byte first; 80 by 24 gives 0, 80, 0, 24. Any
        // byte equal to IAC is doubled.
        size.AddRange(Escape([(byte)(columns >> 8), (byte)columns, (byte)(rows >> 8), (byte)rows]));
        size.AddRange([(byte)Tc.IAC, (byte)Tc.SE]);
        reply(size.ToArray());
    }

    /// <summary>
    /// Doubles each IAC byte so data bytes are not read as commands.
    /// </summary>
    internal static byte[] Escape(byte[] bytes)
    {
        List<byte> output = new();
        foreach (byte value in bytes)
        {
            output.Add(value);
            if (value == (byte)Tc.IAC) output.Add((byte)Tc.IAC);
        }
        return output.ToArray();
    }
}
