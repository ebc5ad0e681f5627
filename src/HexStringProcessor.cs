/*
 * Turns a string of hexadecimal digit pairs, with optional spaces, into the bytes they spell. For
 * example, "0A FF" becomes { 0x0A, 0xFF }.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace FoxTerm
{
	class HexStringProcessor
	{
        public byte[] ProcessHex(string s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }
            // Only ordinary spaces are removed. Tabs, line breaks and prefixes such as "0x" remain
            // and cause int.Parse to throw a FormatException.
            s = s.Replace(" ", "");
            if (s.Length % 2 != 0)
            {
                throw new FormatException(
                    "Hexadecimal input must contain two digits per byte.");
            }
            var data = new byte[s.Length / 2];
            for (var index = 0; index < s.Length; index += 2)
            {
                var b = "";
                b += s[index];
                b += s[index + 1];
                var pos = 0;
                // Each pair at character index i fills byte i/2. For example, index 4 writes byte
                // 2.
                if (index > 0)
                    pos = index / 2;
                data[pos] = (byte)int.Parse(b, NumberStyles.AllowHexSpecifier);
            }
            return data;
        }
	}
}
