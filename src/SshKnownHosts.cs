using System.Text;

namespace FoxTerm;

/// <summary>
/// The SSH host keys the user has accepted, one line per endpoint: "endpoint algorithm key"
/// with the key blob in Base64.
/// </summary>
internal sealed class SshKnownHosts
{
    /// <summary>Shared by every instance, since the sessions share one file.</summary>
    static readonly object gate = new();
    readonly string path;

    /// <summary>A null path is ssh_known_hosts in the user's FoxTerm folder.</summary>
    internal SshKnownHosts(string? path)
    {
        this.path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FoxTerm", "ssh_known_hosts");
    }

    /// <summary>
    /// True for the key saved for this endpoint. A changed key is refused without asking; an
    /// unknown one is saved when askUnknown accepts it.
    /// </summary>
    internal bool Verify(SshSettings settings, SshHostKey key, Func<SshHostKey, bool> askUnknown)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(askUnknown);
        string[]? saved;
        lock (gate)
            saved = Find(Read(), settings.Endpoint);
        if (saved is not null)
            return saved[2] == Convert.ToBase64String(key.Key);
        // Asked outside the lock: the prompt waits for the user.
        if (!askUnknown(key))
            return false;
        lock (gate)
        {
            List<string> lines = Read();
            // Another session may have saved a key for this endpoint meanwhile.
            saved = Find(lines, settings.Endpoint);
            if (saved is not null)
                return saved[2] == Convert.ToBase64String(key.Key);
            lines.Add(settings.Endpoint + " " + key.Algorithm + " " + Convert.ToBase64String(key.Key));
            Write(lines);
        }
        return true;
    }

    /// <summary>Removes the key saved for this endpoint, if any.</summary>
    internal void Forget(SshSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (gate)
        {
            List<string> lines = Read();
            if (lines.RemoveAll(line => Matches(line.Split(' '), settings.Endpoint)) > 0)
                Write(lines);
        }
    }

    List<string> Read() =>
        File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).Where(line => line.Length > 0).ToList() : new List<string>();

    void Write(List<string> lines) =>
        AtomicFile.Write(path, temporary => File.WriteAllLines(temporary, lines, new UTF8Encoding(false)));

    static string[]? Find(List<string> lines, string endpoint) =>
        lines.Select(line => line.Split(' ')).FirstOrDefault(fields => Matches(fields, endpoint));

    /// <summary>Host names are compared without case.</summary>
    static bool Matches(string[] fields, string endpoint) =>
        fields.Length == 3 && string.Equals(fields[0], endpoint, StringComparison.OrdinalIgnoreCase);
}
