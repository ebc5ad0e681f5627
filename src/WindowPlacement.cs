/*
 * Saves and restores window layouts as JSON files in one directory, with one file per session
 * path. Filename hashes the upper-cased full path, or a fixed marker when there is no session.
 * Save and Load also compare a SHA-256 of the session file's bytes, so a layout is dropped once
 * that file's content changes. KeepVisible moves restored bounds onto a screen when they would sit
 * off-screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FoxTerm;

// Source hash plus stable user-local path key prevents cross-source restoration.
sealed class SavedWindowBounds
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    internal Rectangle Rectangle => new(X, Y, Width, Height);
    /// <summary>
    /// Accepts coordinates within ±100000, widths of 100–32768 and heights of 50–32768. For
    /// example, a width of 80 makes the bounds invalid.
    /// </summary>
    internal bool Valid => X >= -100000 && X <= 100000 && Y >= -100000 && Y <= 100000 && Width >= 100 && Width <= 32768 && Height >= 50 && Height <= 32768;
    internal static SavedWindowBounds From(Rectangle bounds) => new() { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height };
}

sealed class SavedWindowLayout
{
    public string? SourceHash { get; set; }
    public SavedWindowBounds? Main { get; set; }
    public Dictionary<string, SavedWindowBounds> Children { get; set; } = [];
    public bool Maximized { get; set; }
    public bool Custom { get; set; }
    public bool Tabbed { get; set; }
    public bool Borderless { get; set; }
    public int Arrangement { get; set; }
}

sealed class WindowPlacementStore(string directory)
{
    /// <summary>
    /// Returns 64 lowercase hex characters, the SHA-256 of the UTF-8 bytes.
    /// </summary>
    internal static string Key(string value)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    internal string Filename(string? session)
    {
        // Resolving the full path and upper-casing it maps relative forms and case variants of one
        // path to the same file name.
        string source = string.IsNullOrEmpty(session) ? "<no-session>" : Path.GetFullPath(session).ToUpperInvariant();
        return Path.Combine(directory, Key(source) + ".json");
    }

    static string SourceHash(string? session)
    {
        // With no session the hash is empty. Layouts saved without a session store "" and match it
        // again on load.
        if (string.IsNullOrEmpty(session)) return "";
        // Produces uppercase hex, unlike Key. If the session file cannot be read, the exception
        // reaches the catch in Load or Save.
        var hash = SHA256.HashData(File.ReadAllBytes(session));
        return Convert.ToHexString(hash);
    }

    internal SavedWindowLayout? Load(string? session)
    {
        try {
            string path = Filename(session);
            // A missing file, or one over 256 KiB, yields no layout.
            if (!File.Exists(path) || new FileInfo(path).Length > 256 * 1024) return null;
            var layout = JsonSerializer.Deserialize<SavedWindowLayout>(File.ReadAllText(path));
            // Any hash mismatch, missing or invalid main bounds, or more than 256 child entries
            // yields null, never a partly checked layout.
            return layout is null || layout.SourceHash != SourceHash(session) || layout.Main is null || !layout.Main.Valid ||
                layout.Children is null || layout.Children.Count > 256 ? null : layout;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException) { return null; }
    }

    internal bool Save(string? session, SavedWindowLayout layout)
    {
        // Stays null until a temp name is chosen. The finally block then deletes the temp file;
        // after a successful move, no file remains under that name.
        string? temporary = null;
        try {
            // Invalid layouts are never written. SourceHash is always recomputed here, overwriting
            // whatever the caller set.
            if (layout.Main is null || !layout.Main.Valid || layout.Children is null || layout.Children.Count > 256) return false;
            layout.SourceHash = SourceHash(session);
            Directory.CreateDirectory(directory);
            string filename = Filename(session);
            // Writing to a uniquely named temp file first means the target is replaced only after
            // the full content is on disk.
            temporary = filename + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(layout), new UTF8Encoding(false));
            File.Move(temporary, filename, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
        finally { if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
    }

    internal static Rectangle KeepVisible(Rectangle saved, Rectangle[] screens)
    {
        // The saved bounds are kept if some screen overlaps them by at least 100 px in width and
        // contains their top edge more than 30 px above the screen's bottom.
        foreach (var screen in screens)
            if (Rectangle.Intersect(saved, screen).Width >= 100 && saved.Top >= screen.Top && saved.Top < screen.Bottom - 30) return saved;
        var area = screens.Length == 0 ? new Rectangle(0, 0, 1024, 768) : screens[0];
        // Otherwise the window is inset 20 px into the first screen, or into 1024×768 when there
        // are no screens. The size is shrunk to the area minus 40, with a floor of 440×220. For
        // example, saved bounds of 2000×1000 on a 1920×1080 screen become 1880×1000.
        return new Rectangle(area.X + 20, area.Y + 20, Math.Min(saved.Width, Math.Max(440, area.Width - 40)), Math.Min(saved.Height, Math.Max(220, area.Height - 40)));
    }
}
