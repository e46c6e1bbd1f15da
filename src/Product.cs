/*
 * Holds product constants and shared helpers: base64url encoding for licence tokens, and
 * crash-safe file replacement used by both licence and demo storage.
 */
using System;
using System.IO;

namespace EasyEditor
{
    // Crash-safe replacement: the original allowance/licence file is never
    // truncated in place, so power loss cannot erase customer entitlement.
    public static class Product
    {
        public const string Name = "Easy AI Editor 2.0";
        public const string Id = "EASY-EDITOR-2";
        public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EasyEditor2"); } }
        /// <summary>
        /// Built fresh on each call from the product id; it is the DPAPI entropy for the stored
        /// licence.
        /// </summary>
        public static byte[] Entropy { get { return System.Text.Encoding.UTF8.GetBytes(Id + "|local-v1"); } }
        /// <summary>
        /// Produces URL-safe base64 without padding; UnB64 reverses it.
        /// </summary>
        public static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        public static byte[] UnB64(string s)
        {
            // Rejects an empty string as well as any character outside the base64url set.
            if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"^[A-Za-z0-9_-]+$")) throw new FormatException("Invalid encoding.");
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores padding from the length. For example, 6 characters get (4 - 2) % 4 = 2 '='
            // and 8 characters get none.
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
        public static void AtomicWrite(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The temp file sits next to the target, so File.Replace and File.Move stay on the
            // same volume. The GUID name with CreateNew avoids clashes with concurrent writers.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { fs.Write(data, 0, data.Length); fs.Flush(true); }
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
