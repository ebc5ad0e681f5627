/*
 * Keeps a fixed set of settings as strings keyed by an enum and persists them as "number=value"
 * lines. The constructor reads the per-user file, or a file beside the executable when the
 * per-user one is absent. Save always writes to the per-user path. Every read and write of the
 * dictionary is locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FoxTerm
{
	public class SaveData
	{
		/// <summary>
		/// Members are saved by their integer value, so reordering or inserting members changes
		/// which setting an existing file's lines map to.
		/// </summary>
		public enum Key
		{         
         PD_SESSION_FILE,
         PD_FORM_SIZE_X,
         PD_FORM_SIZE_Y,
         PD_TILE_FORMAT,
         PD_FORM_LOCATION_X,
         PD_FORM_LOCATION_Y,
         PD_FORM_IS_MAXIMIZED,
         PD_TELNET_LAST_IP_ADDRESS,
         PD_BORDERLESS_WINDOWS,
         PD_OPACITY,
         PD_TRACE_LOGGING
		}

        private readonly Dictionary<Key, string> values = new Dictionary<Key, string>();
        private readonly string filename;
        private readonly object gate = new object();

        public SaveData(Form1 form)
            : this(Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                  "FoxTerm", "foxterm.dat"),
                Path.Combine(AppContext.BaseDirectory, "foxterm.dat"))
        {
        }

        internal SaveData(string filename, string legacy)
        {
            this.filename = filename;
            var path = File.Exists(filename) ? filename : legacy;

            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                // A file larger than 1 MiB is ignored and every setting stays unset.
                if (new FileInfo(path).Length > 1024 * 1024)
                {
                    return;
                }
                using (var reader = File.OpenText(path))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Lines without '=' or starting with '=' are skipped, as are keys that are
                        // not defined members. The value keeps any further '=' characters, and a
                        // later line for the same key overwrites an earlier one.
                        var split = line.IndexOf('=');
                        if (split > 0 && int.TryParse(line.Substring(0, split), out var numeric) &&
                            Enum.IsDefined(typeof(Key), numeric))
                        {
                            values[(Key)numeric] = line.Substring(split + 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                new StackTrace(ex, true);
            }
        }

        public bool isNumeric(string value)
        {
            return int.TryParse(value, out _);
        }

        public bool Save()
        {
            try
            {
                string content;
                lock (gate)
                {
                    // Entries are ordered by key number. For example, PD_FORM_SIZE_X = "800"
                    // produces the line "1=800". The text is built under the lock and written
                    // outside it.
                    content = string.Join("\n", values
                                              .OrderBy(pair => (int)pair.Key)
                                              .Select(pair =>
                                                  ((int)pair.Key).ToString(
                                                      CultureInfo.InvariantCulture) + "=" +
                                                  pair.Value)) + "\n";
                }
                // The content goes to the temporary path the helper passes in. Any exception makes
                // Save return false.
                AtomicFile.Write(filename, temporary =>
                    File.WriteAllText(temporary, content, new UTF8Encoding(false)));
                return true;
            }
            catch (Exception e)
            {
                new StackTrace(e, true);
                return false;
            }
        }

        public void SetValue(Key key, string value)
        {
            // A cast integer can hold a value that is not a member, so it is rejected before it
            // can reach the file.
            if (!Enum.IsDefined(typeof(Key), key))
            {
                throw new ArgumentOutOfRangeException("key");
            }
            // A line break would split the value into several lines on reload, so null values and
            // multi-line values are refused.
            if (value == null || value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                throw new ArgumentException(
                    "Settings values must occupy a single line.");
            }
            lock (gate)
            {
                values[key] = value;
            }
        }

        public string getValue(Key key)
        {
            lock (gate)
            {
                // Keys never set, or not loaded, read as an empty string.
                return values.TryGetValue(key, out var value) ? value : "";
            }
        }
    }
}
