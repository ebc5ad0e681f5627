/*
 * Holds serial port connection settings (port, baud, parity, data bits, stop bits, handshake)
 * under a "COMPort" root, with each setting stored through the base class's SetConn and the
 * newline format set to "LF". When deciding whether a value counts as default, it compares against
 * a fresh COMData built on first use and falls back to the base class's own check.
 */
using System.Xml.Schema;

namespace FoxTerm
{
    /// <summary>
    /// COM設定
    /// </summary>
    public class COMData : ConnectionData
    {
        public static readonly string ELEM_NAME_ROOT = "COMPort";

        public static readonly string ELEM_NAME_PORT = "Port";
        public static readonly string ELEM_NAME_BAUD = "Baud";
        public static readonly string ELEM_NAME_PARITY = "Parity";
        public static readonly string ELEM_NAME_DATA_BITS = "DataBits";
        public static readonly string ELEM_NAME_STOP_BITS = "StopBits";
        public static readonly string ELEM_NAME_HANDSHAKE = "Handshake";

        /// <summary>
        /// Constructor
        /// </summary>
        public COMData()
            : base(ELEM_NAME_ROOT, ELEM_NAME_PORT)
        {
            // These starting values are what isDefault compares against, so changing one here also
            // changes which settings are treated as default.
            SetConn(ELEM_NAME_PORT, "");
            SetConn(ELEM_NAME_BAUD, "9600");
            SetConn(ELEM_NAME_PARITY, "none");
            SetConn(ELEM_NAME_DATA_BITS, "8");
            SetConn(ELEM_NAME_STOP_BITS, "1");
            SetConn(ELEM_NAME_HANDSHAKE, "none");

            SetFormat(ATTR_NAME_NEWLINE, "LF");
        }

        /// <summary>
        /// Xmlに出力する場合にデフォルト値であるかを判定する
        /// デフォルトインスタンスの値と比較する
        /// </summary>
        /// <param name="sKey">名称</param>
        /// <param name="sValue">値</param>
        /// <returns>デフォルト状態は true, カスタム状態は false</returns>
        protected override bool isDefault(string sKey, string sValue)
        {
            // Built lazily here and then reused; creating it in the constructor would make every
            // COMData build another one without end.
            if (m_defaultChecker == null)
            {
                m_defaultChecker = new COMData();
            }
            // For example, Baud "9600" matches the fresh instance, so true is returned whatever
            // the base check says; only on a mismatch does the base result decide.
            bool isSame = m_defaultChecker.getElement(sKey) == sValue;
            bool ret = base.isDefault(sKey, sValue);
            if (isSame)
            {
                return true;
            }
            return ret;
        }

        /// <summary>
        /// Xml出力が不要な添字だけの項目をデフォルトチェック時にチェックしないようにするため、
        /// デフォルトチェック用のインスタンスを保持し、値を比較する
        /// </summary>
        COMData m_defaultChecker = null;
    }
}
