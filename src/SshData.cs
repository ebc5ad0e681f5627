using System.Globalization;
using System.Security.Cryptography;

namespace FoxTerm
{
    /// <summary>
    /// SSH connection settings. A secret typed in the settings dialog is never saved: it waits in
    /// PendingSecret for the next open only.
    /// </summary>
    public class SshData : ConnectionData
    {
        public static readonly string ELEM_NAME_ROOT = "SshConnection";
        public static readonly string ELEM_NAME_HOST = "Host";
        public static readonly string ELEM_NAME_PORT = "Port";
        public static readonly string ELEM_NAME_USER = "User";
        public static readonly string ELEM_NAME_AUTHENTICATION = "Authentication";
        public static readonly string ELEM_NAME_KEY_FILE = "KeyFile";

        internal string PendingSecret;

        public SshData() : base(ELEM_NAME_ROOT, ELEM_NAME_HOST)
        {
            SetConn(ELEM_NAME_HOST, "");
            SetConn(ELEM_NAME_PORT, "22");
            SetConn(ELEM_NAME_USER, "");
            SetConn(ELEM_NAME_AUTHENTICATION, "Password");
            SetConn(ELEM_NAME_KEY_FILE, "");
        }

        /// <summary>
        /// Hands the pending secret out once; later calls give null.
        /// </summary>
        internal string TakeSecret()
        {
            string secret = PendingSecret;
            PendingSecret = null;
            return secret;
        }
    }

    /// <summary>
    /// The checked settings of one SSH open. An invalid host, port, user or key file is an
    /// ArgumentException whose message can be shown as it is.
    /// </summary>
    internal sealed class SshSettings
    {
        internal string Host { get; }
        internal int Port { get; }
        internal string Username { get; }
        /// <summary>"PrivateKey", or "Password" for password or keyboard-interactive login.</summary>
        internal string Authentication { get; }
        internal string KeyFile { get; }
        /// <summary>host:port, with an IPv6 address in brackets.</summary>
        internal string Endpoint { get; }

        internal SshSettings(SshData data)
        {
            ArgumentNullException.ThrowIfNull(data);
            Host = data.getElement(SshData.ELEM_NAME_HOST).Trim();
            if (Host.Length == 0 || Uri.CheckHostName(Host) == UriHostNameType.Unknown)
                throw new ArgumentException("Enter a valid SSH host name or address.");
            if (!int.TryParse(data.getElement(SshData.ELEM_NAME_PORT), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
                || port < 1 || port > 65535)
                throw new ArgumentException("Enter an SSH port from 1 to 65535.");
            Port = port;
            Username = data.getElement(SshData.ELEM_NAME_USER).Trim();
            if (Username.Length == 0 || Username.IndexOfAny(new[] { '@', ':', ' ', '\t', '\r', '\n' }) >= 0)
                throw new ArgumentException("Enter a valid SSH user name.");
            Authentication = data.getElement(SshData.ELEM_NAME_AUTHENTICATION) == "PrivateKey" ? "PrivateKey" : "Password";
            KeyFile = data.getElement(SshData.ELEM_NAME_KEY_FILE);
            if (Authentication == "PrivateKey" && KeyFile.Trim().Length == 0)
                throw new ArgumentException("Choose the private key file for SSH key authentication.");
            Endpoint = (Host.Contains(":") ? "[" + Host + "]" : Host) + ":" + Port.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A server's host key: its algorithm name and public key blob, with the SHA-256 fingerprint
    /// shown to the user and kept in the known-hosts file.
    /// </summary>
    internal sealed class SshHostKey
    {
        internal string Algorithm { get; }
        internal byte[] Key { get; }
        /// <summary>"SHA256:" and the unpadded Base64 of the key's SHA-256, as OpenSSH shows it.</summary>
        internal string Fingerprint { get; }

        internal SshHostKey(string algorithm, byte[] key)
        {
            Algorithm = algorithm ?? throw new ArgumentNullException(nameof(algorithm));
            Key = (byte[])(key ?? throw new ArgumentNullException(nameof(key))).Clone();
            Fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(Key)).TrimEnd('=');
        }
    }
}
