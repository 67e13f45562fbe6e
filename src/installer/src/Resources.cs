/*
 * Reads resources embedded in the running assembly by manifest name, returning them as text, as
 * images or as files copied into the temp folder. A missing resource gives null or false, except
 * the payload, whose absence throws.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace SSScoreSetup
{
    internal static class Resources
    {
        static Stream Open(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }

        public static string ReadText(string name)
        {
            using (Stream s = Open(name))
            {
                if (s == null) return null;
                // Trim removes surrounding whitespace, such as a trailing newline, from the
                // returned text.
                using (StreamReader r = new StreamReader(s)) return r.ReadToEnd().Trim();
            }
        }

        public static Image LoadImage(string name)
        {
            using (Stream s = Open(name))
            {
                if (s == null) return null;
                // The image is copied into a new Bitmap so it stays usable after the stream is
                // disposed, since Image.FromStream needs its stream kept open.
                using (Image img = Image.FromStream(s)) return new Bitmap(img);
            }
        }

        public static string ExtractLicense()
        {
            string path = Path.Combine(Path.GetTempPath(), "书笙乐谱Pro 许可协议.txt");
            return Extract("License", path) ? path : null;
        }

        public static string ExtractPayload()
        {
            // A new GUID-named folder for each call keeps separate runs from colliding on the
            // extracted file.
            string dir = Path.Combine(Path.GetTempPath(), "SSScoreSetup-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "ssscore-pro-setup.exe");
            if (!Extract("Payload", path)) throw new InvalidOperationException("这个安装程序里没有安装内核（Payload）。");
            return path;
        }

        static bool Extract(string name, string path)
        {
            using (Stream s = Open(name))
            {
                if (s == null) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream f = File.Create(path)) s.CopyTo(f);
                return true;
            }
        }
    }
}
