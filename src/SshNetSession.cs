using System.Runtime.ExceptionServices;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace FoxTerm;

/// <summary>
/// The SSH.NET session behind SshConnection: one client with one interactive shell. Received
/// bytes come from a reader thread; Closed is raised once the shell or the connection ends.
/// </summary>
internal sealed class SshNetSession : ISshSession
{
    /// <summary>
    /// SSH.NET's own limit on each wait. SshConnection keeps the connection timeout; this one only
    /// has to outlast a host-key prompt, which runs inside the key exchange, and matches OpenSSH's
    /// default LoginGraceTime, after which the server drops the login anyway.
    /// </summary>
    static readonly TimeSpan LoginGrace = TimeSpan.FromSeconds(120);
    readonly object gate = new();
    readonly List<IDisposable> owned = new();
    ShellStream? shell;
    bool disposed;
    int closed;

    public event Action<byte[]>? Received;
    public event Action<Exception>? Closed;

    public void Connect(SshSettings settings, string secret, Func<SshHostKey, bool> verify, CancellationToken cancelled)
    {
        ArgumentNullException.ThrowIfNull(settings);
        AuthenticationMethod[] methods;
        PrivateKeyFile? key = null;
        if (settings.Authentication == "PrivateKey")
        {
            // An empty secret means an unencrypted key.
            key = new(settings.KeyFile, string.IsNullOrEmpty(secret) ? null : secret);
            methods = [new PrivateKeyAuthenticationMethod(settings.Username, key)];
        }
        else
        {
            // "Password" also covers servers that ask for it through keyboard-interactive login.
            KeyboardInteractiveAuthenticationMethod interactive = new(settings.Username);
            interactive.AuthenticationPrompt += (_, e) => { foreach (AuthenticationPrompt prompt in e.Prompts) prompt.Response = secret ?? ""; };
            methods = [new PasswordAuthenticationMethod(settings.Username, secret ?? ""), interactive];
        }
        ConnectionInfo info = new(settings.Host, settings.Port, settings.Username, methods) { Timeout = LoginGrace };
        SshClient client = new(info);
        lock (gate)
        {
            if (key is not null)
                owned.Add(key);
            owned.AddRange(methods);
        }
        // The key is checked during key exchange, before any authentication. An error from the
        // check (a cancelled prompt) is kept and thrown in place of SSH.NET's refusal.
        Exception? verifyError = null;
        client.HostKeyReceived += (_, e) =>
        {
            try { e.CanTrust = verify(new SshHostKey(e.HostKeyName, e.HostKey)); }
            catch (Exception error) { verifyError = error; e.CanTrust = false; }
        };
        try
        {
            // Connect, not ConnectAsync: Mono's asynchronous socket connect refuses SSH.NET's
            // endpoint. Connect cannot be interrupted, so a session disposed meanwhile is closed
            // here once Connect returns.
            client.Connect();
            lock (gate)
            {
                if (disposed)
                    throw new OperationCanceledException(cancelled);
                owned.Add(client);
                shell = client.CreateShellStream("xterm", 80, 24, 0, 0, 32768);
                owned.Add(shell);
            }
        }
        catch (Exception error)
        {
            if (shell is null)
                client.Dispose();
            if (verifyError is not null)
                ExceptionDispatchInfo.Capture(verifyError).Throw();
            if (cancelled.IsCancellationRequested && error is not OperationCanceledException)
                throw new OperationCanceledException(cancelled);
            throw;
        }
        client.ErrorOccurred += (_, e) => End(e.Exception);
        new Thread(() => Read(shell)) { IsBackground = true, Name = "FoxTerm SSH receive" }.Start();
    }

    void Read(ShellStream reading)
    {
        byte[] buffer = new byte[32768];
        try
        {
            int count;
            // Read blocks until data arrives and gives 0 once the channel has closed.
            while ((count = reading.Read(buffer, 0, buffer.Length)) > 0)
                Received?.Invoke(buffer.AsSpan(0, count).ToArray());
            End(null);
        }
        catch (Exception error) { End(error); }
    }

    void End(Exception? error)
    {
        if (Interlocked.Exchange(ref closed, 1) == 0)
            Closed?.Invoke(error);
    }

    public void Write(byte[] bytes)
    {
        ShellStream stream = shell ?? throw new InvalidOperationException("Not connected.");
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    public void Resize(int columns, int rows)
    {
        ShellStream stream = shell ?? throw new InvalidOperationException("Not connected.");
        stream.ChangeWindowSize((uint)columns, (uint)rows, 0, 0);
    }

    /// <summary>
    /// Closed is not raised for a session its owner disposes. A Connect still running fails.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref closed, 1);
        IDisposable[] parts;
        lock (gate)
        {
            disposed = true;
            parts = owned.ToArray();
            owned.Clear();
        }
        // The shell and the client go first, then the authentication methods and key.
        for (int i = parts.Length - 1; i >= 0; i--)
            parts[i].Dispose();
    }
}
