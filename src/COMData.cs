/*
 * Holds serial-port connection settings and seeds defaults for port, baud, parity, data bits, stop
 * bits, handshake and newline. A value counts as default if it matches those seeds or the base
 * class's own rule.
 */
namespace FoxTerm
{
	public class COMData : ConnectionData
	{
		public COMData() :
			base(ELEM_NAME_ROOT, ELEM_NAME_PORT)
		{ 
			SetConn(ELEM_NAME_PORT, ""); 
			SetConn(ELEM_NAME_BAUD, "9600"); 
			SetConn(ELEM_NAME_PARITY, "none"); 
			SetConn(ELEM_NAME_DATA_BITS, "8");
			SetConn(ELEM_NAME_STOP_BITS, "1"); 
			SetConn(ELEM_NAME_HANDSHAKE, "none");
			SetFormat(ConnectionData.ATTR_NAME_NEWLINE, "LF");
		}

        private COMData m_defaultChecker = null;
        /// <summary>
        /// Lazily builds one fresh COMData as a reference copy of the constructor seeds.
        /// isDefault("Baud", "9600") is true through it even when the base rule alone returns
        /// false.
        /// </summary>
        protected override bool isDefault(string sKey, string sValue)
        {
            if (m_defaultChecker == null)
                m_defaultChecker = new COMData();

            bool bIsNeverConnectedDefault = m_defaultChecker.getElement(sKey) == sValue;
            bool bIsStandardDefault = base.isDefault(sKey, sValue);
            return bIsNeverConnectedDefault || bIsStandardDefault;
        }

        public static readonly string	ELEM_NAME_ROOT		= "COMPort";
		public static readonly string	ELEM_NAME_PORT		= "Port";
		public static readonly string	ELEM_NAME_BAUD		= "Baud";
		public static readonly string	ELEM_NAME_PARITY		= "Parity";
		public static readonly string	ELEM_NAME_DATA_BITS	= "DataBits";
		public static readonly string	ELEM_NAME_STOP_BITS	= "StopBits";
		public static readonly string	ELEM_NAME_HANDSHAKE	= "Handshake";
	}
}
