/*
 * Holds telnet connection settings under the TelnetConnection root element, giving the base class
 * the root and address element names. A new instance is pre-filled with port 23, an empty address,
 * keep-alive value 0 with a newline command, and the telnet newline format.
 */
using System.Windows.Forms;

namespace FoxTerm {
    /// <summary>
    /// Defines the data structure of telnet connection.
    /// </summary>
    public class TelnetData : ConnectionData {
        /// <summary>
        /// These names are the keys the constructor uses when storing values through SetConn.
        /// </summary>
        public static readonly string ELEM_NAME_ROOT = "TelnetConnection";
        public static readonly string ELEM_NAME_IP_ADDRESS = "IPAddress";
        public static readonly string ELEM_NAME_PORT = "Port";
        public static readonly string ATTR_NAME_KEEP_ALIVE = "KeepAlive";
        public static readonly string ATTR_NAME_KEEP_ALIVE_CMD = "KeepAliveCmd";

        /// <summary>
        /// Default constructor.
        /// </summary>
        public TelnetData() : base(TelnetData.ELEM_NAME_ROOT, TelnetData.ELEM_NAME_IP_ADDRESS) {
            // Assign default telnet port number 23.
            SetConn(TelnetData.ELEM_NAME_PORT, "23");
            SetConn(TelnetData.ELEM_NAME_IP_ADDRESS, "");
            SetConn(TelnetData.ATTR_NAME_KEEP_ALIVE, "0");
            SetConn(TelnetData.ATTR_NAME_KEEP_ALIVE_CMD, "\n");
            SetFormat(ConnectionData.ATTR_NAME_NEWLINE, "telnet");
        }
    }
}
