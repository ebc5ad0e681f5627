/*
 * Runs SshConnection against a real sshd, started once for the test class through the SshServer
 * fixture. SshServer makes a host key and an RSA user key with ssh-keygen and authorises the user
 * key. It then picks a free loopback port, writes an sshd_config and waits until the port accepts
 * connections; its Dispose stops sshd and deletes its folder. Each test builds a Session, which
 * opens the connection at construction. The Session records text, connects and disconnects, and
 * counts how often the host prompt and the secret callback were asked; tests then poll those
 * records.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace FoxTerm.Tests;

/// <summary>
/// Debian's openssh-server on 127.0.0.1 with its own configuration, host key and a PEM RSA user
/// key in a temporary folder; stopped when the tests end.
/// </summary>
public sealed class SshServer : IDisposable
{
    internal readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "foxterm-sshd-" + Guid.NewGuid().ToString("N"))).FullName;
    internal readonly int Port;
    readonly Process sshd;

    public SshServer()
    {
        Keygen("-t ed25519 -f host_key");
        Keygen("-m PEM -t rsa -b 2048 -f id_rsa");
        File.Copy(Path.Combine(Folder, "id_rsa.pub"), Path.Combine(Folder, "authorized_keys"));
        // Binding to port 0 and stopping again yields a port that was free a moment ago, which
        // sshd is then configured to listen on.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(Folder, "sshd_config"),
            $"Port {Port}\nListenAddress 127.0.0.1\nHostKey {Folder}/host_key\nAuthorizedKeysFile {Folder}/authorized_keys\n" +
            $"PermitRootLogin yes\nStrictModes no\nUsePAM no\nPasswordAuthentication no\nPidFile {Folder}/sshd.pid\n");
        Directory.CreateDirectory("/run/sshd");
        sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {Folder}/sshd_config") { UseShellExecute = false, RedirectStandardError = true });
        // Standard error is redirected and read with an empty handler, so sshd's output is drained
        // instead of filling the pipe.
        sshd.ErrorDataReceived += (_, _) => { };
        sshd.BeginErrorReadLine();
        // Ready means a TCP connect succeeds within 10 seconds; otherwise the constructor fails
        // with this message.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { using TcpClient client = new("127.0.0.1", Port); return true; }
            catch (SocketException) { return false; }
        }, 10000), "sshd did not start");
    }

    void Keygen(string arguments)
    {
        using Process keygen = Process.Start(new ProcessStartInfo("ssh-keygen", arguments + " -q -N \"\"") { UseShellExecute = false, WorkingDirectory = Folder });
        // Each key is written into Folder, and a nonzero ssh-keygen exit code fails the fixture.
        keygen.WaitForExit();
        Assert.Equal(0, keygen.ExitCode);
    }

    internal SshData Data(string authentication)
    {
        SshData data = new();
        data.SetConn(SshData.ELEM_NAME_HOST, "127.0.0.1");
        data.SetConn(SshData.ELEM_NAME_PORT, Port.ToString());
        // The login user is whoever runs the tests, and the key file is always the generated
        // id_rsa, whatever authentication is named.
        data.SetConn(SshData.ELEM_NAME_USER, Environment.UserName);
        data.SetConn(SshData.ELEM_NAME_AUTHENTICATION, authentication);
        data.SetConn(SshData.ELEM_NAME_KEY_FILE, Path.Combine(Folder, "id_rsa"));
        return data;
    }

    public void Dispose()
    {
        try { sshd.Kill(); } catch (InvalidOperationException) { }
        sshd.WaitForExit(5000);
        Directory.Delete(Folder, true);
    }
}

public sealed class SshTests(SshServer server) : IClassFixture<SshServer>
{
    /// <summary>Opens through SshConnection as MDIChildSsh does and records what it raises.</summary>
    sealed class Session : IDisposable
    {
        internal readonly SshConnection Connection = new(null, 15000);
        internal readonly StringBuilder Text = new();
        /// <summary>
        /// Each disconnect is stored with its connection id and its error, which is null for an
        /// ordinary close.
        /// </summary>
        internal readonly List<(long Id, Exception Error)> Ends = new();
        internal int Asked, SecretsAsked, Connects;

        internal Session(SshSettings settings, SshKnownHosts hosts, string secret = null, Func<CancellationToken, bool> prompt = null)
        {
            Connection.SessionTextReceived += (_, text) => { lock (Text) Text.Append(text); };
            Connection.Connected += _ => Interlocked.Increment(ref Connects);
            Connection.Disconnected += (id, error) => { lock (Ends) Ends.Add((id, error)); };
            // The secret callback counts each request and returns the given secret. The host key
            // callback passes the key to hosts.Verify, whose prompt for an unknown key counts in
            // Asked and returns the test's answer, or true if none is given.
            Connection.Open(settings, _ => { SecretsAsked++; return secret; }, (key, cancelled) => hosts.Verify(settings, key, unknown =>
            {
                Asked++;
                return prompt?.Invoke(cancelled) ?? true;
            }));
        }

        /// <summary>
        /// Both waits give up after 20 seconds and return false rather than throwing.
        /// </summary>
        internal bool Ended => SpinWait.SpinUntil(() => { lock (Ends) return Ends.Count > 0; }, 20000);
        internal bool Shows(string text) => SpinWait.SpinUntil(() => { lock (Text) return Text.ToString().Contains(text); }, 20000);
        public void Dispose() => Connection.Dispose();
    }

    /// <summary>
    /// Each call names a new file in the server folder, so tests never share known hosts.
    /// </summary>
    string KnownHosts() => Path.Combine(server.Folder, Guid.NewGuid().ToString("N"));

    [Fact]
    public void KeyLoginAsksForAnUnknownHostKeyOnceAndRunsAShell()
    {
        SshSettings settings = new(server.Data("PrivateKey"));
        SshKnownHosts hosts = new(KnownHosts());
        // The first session meets an unknown host key, so Verify asks once. The second session
        // reuses the same SshKnownHosts and is not asked, which shows the accepted key was
        // remembered.
        using (Session first = new(settings, hosts))
        {
            Assert.True(SpinWait.SpinUntil(() => first.Connection.IsOpen, 20000));
            Assert.Equal(1, first.Asked);
            // An unencrypted key needs no secret.
            Assert.Equal(0, first.SecretsAsked);
            // A zero width is rejected. 100 by 30 is then reported back by stty size as "30 100",
            // rows first.
            Assert.Throws<ArgumentOutOfRangeException>(() => first.Connection.Resize(0, 24));
            first.Connection.Resize(100, 30);
            // The arithmetic makes the shell, not the echoed input, produce fox42.
            first.Connection.Write(Encoding.ASCII.GetBytes("echo fox$((6*7)); stty size\n"), true);
            Assert.True(first.Shows("fox42"));
            Assert.True(first.Shows("30 100"));

            long id = first.Connection.CurrentId;
            first.Connection.Close();
            Assert.True(first.Ended);
            // Close raises exactly one Disconnected, carrying the id that was current before
            // closing and no error.
            Assert.Equal((id, (Exception)null), first.Ends.Single());
            Assert.False(first.Connection.IsOpen);
        }
        using Session second = new(settings, hosts);
        Assert.True(SpinWait.SpinUntil(() => second.Connection.IsOpen, 20000));
        Assert.Equal(0, second.Asked);
    }

    [Fact]
    public void ChangedHostKeyIsRefusedWithoutAskingAndForgetRemovesIt()
    {
        SshSettings settings = new(server.Data("PrivateKey"));
        string path = KnownHosts();
        // A saved entry for the same endpoint is in the file before the first connect, so the
        // server's key is checked against it.
        string saved = settings.Endpoint + " ssh-ed25519 " + Convert.ToBase64String(new byte[51]);
        File.WriteAllText(path, saved + "\n");
        SshKnownHosts hosts = new(path);
        using (Session refused = new(settings, hosts))
        {
            Assert.True(refused.Ended);
            Assert.Equal(0, refused.Asked);
            Assert.Equal(0, refused.Connects);
            Assert.Contains("host key was not accepted", refused.Ends.Single().Error.Message);
            // A refused key leaves the known hosts file as it was written.
            Assert.Equal(saved, File.ReadAllText(path).Trim());
        }
        // Forget drops the saved entry for the endpoint, so the next connect treats the key as
        // unknown and asks once.
        hosts.Forget(settings);
        using Session accepted = new(settings, hosts);
        Assert.True(SpinWait.SpinUntil(() => accepted.Connection.IsOpen, 20000));
        Assert.Equal(1, accepted.Asked);
    }

    [Fact]
    public void CloseDuringTheHostKeyPromptCancelsTheAttempt()
    {
        ManualResetEventSlim prompting = new();
        bool sawCancel = false;
        using Session session = new(new SshSettings(server.Data("PrivateKey")), new SshKnownHosts(KnownHosts()), prompt: cancelled =>
        {
            // The prompt signals that it has started, then blocks until the attempt's cancellation
            // token fires, for up to 20 seconds.
            prompting.Set();
            sawCancel = cancelled.WaitHandle.WaitOne(20000);
            return true;
        });
        Assert.True(prompting.Wait(20000));
        long id = session.Connection.CurrentId;
        session.Connection.Close();
        Assert.True(session.Ended);
        Assert.True(SpinWait.SpinUntil(() => sawCancel, 5000));
        Assert.Equal((id, (Exception)null), session.Ends.Single());
        // The prompt still returns true after cancellation. The pause gives a late connect time to
        // happen; none may happen, and there must still be only one Disconnected.
        Thread.Sleep(500);
        Assert.Equal(0, session.Connects);
        Assert.Single(session.Ends);
    }

    [Fact]
    public void FailuresShowNeitherHostNorSecret()
    {
        const string secret = "hunter2-secret";
        using Session session = new(new SshSettings(server.Data("Password")), new SshKnownHosts(KnownHosts()), secret);
        Assert.True(session.Ended);
        Assert.Equal(1, session.SecretsAsked);
        Exception refused = session.Ends.Single().Error;
        Assert.Contains("authentication failed", refused.Message);
        // SafeError is also applied to constructed errors that embed the address and the secret.
        // Neither the refusal nor these results may contain either value in ToString.
        foreach (Exception error in new[] { refused, SshConnection.SafeError(new Renci.SshNet.Common.SshConnectionException("127.0.0.1 said " + secret)),
            SshConnection.SafeError(new IOException("write to 127.0.0.1 failed: " + secret)) })
        {
            Assert.DoesNotContain("127.0.0.1", error.ToString());
            Assert.DoesNotContain(secret, error.ToString());
        }
    }

    [Fact]
    public void HostPromptClosesUnacceptedWhenCancelled()
    {
        using CancellationTokenSource cancel = new(300);
        Stopwatch timing = Stopwatch.StartNew();
        // The token cancels after 300 ms, and Ask must return false. The time range checks that
        // Ask waited for the token and did not run past 5 seconds.
        Assert.False(SshHostPrompt.Ask(null, "127.0.0.1:22", new SshHostKey("ssh-ed25519", new byte[51]), cancel.Token));
        Assert.InRange(timing.ElapsedMilliseconds, 250, 5000);
    }

    [Fact]
    public void CredentialStoreWithoutTheWindowsStoreIsAWin32Exception()
    {
        // The test returns early on Windows; elsewhere Read must throw Win32Exception.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            return;
        Assert.Throws<Win32Exception>(() => SshCredentialStore.Read(SshCredentialStore.Target(new SshSettings(server.Data("Password")))));
    }
}
