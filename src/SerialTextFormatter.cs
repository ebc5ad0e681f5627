namespace FoxTerm
{
	/// <summary>
	/// The newline conversion of text sent on a serial session.
	/// </summary>
	internal static class SerialTextFormatter
	{
		/// <summary>
		/// Raw text goes out as it is. Otherwise "\n" becomes "\r\n" with crlf, or "\r" with cr
		/// (crlf wins when both are set); with neither it stays "\n".
		/// </summary>
		internal static string Format(string text, bool crlf, bool cr, bool raw)
		{
			if (raw) return text;
			if (crlf) return text.Replace("\n", "\r\n");
			if (cr) return text.Replace("\n", "\r");
			return text;
		}
	}
}
