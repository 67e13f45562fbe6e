// Stand-in for SSScore Pro's silent Inno Setup installer, the payload that the setup embeds,
// and, once installed as ssscore.exe, for the app itself. Called as the setup calls it:
// /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /DIR="…" /TASKS="desktopicon,associate" /LOG="…"
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

static class Payload
{
    const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{7B2E4C1A-9F3D-4A6B-8C5E-1D2F3A4B5C6D}_is1";

    static string _log;

    static int Main(string[] args)
    {
        Dictionary<string, string> opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string a in args)
        {
            int eq = a.IndexOf('=');
            if (eq > 0) opts[a.Substring(0, eq)] = a.Substring(eq + 1).Trim('"');
        }
        string self = typeof(Payload).Assembly.Location;
        string dir;
        // Without /DIR, this stub runs as the installed app and installs nothing, whereas Inno
        // Setup would install to its default folder.
        if (!opts.TryGetValue("/DIR", out dir))
        {
            Console.WriteLine("SSScore Pro started in " + Path.GetDirectoryName(self));
            return 0;
        }
        opts.TryGetValue("/LOG", out _log);
        string tasks;
        opts.TryGetValue("/TASKS", out tasks);
        tasks = tasks ?? "";
        try
        {
            Log("Setup: " + String.Join(" ", args));
            Directory.CreateDirectory(dir);
            string app = Path.Combine(dir, "ssscore.exe");
            File.Copy(self, app, true);
            Log("Installed: " + app);
            foreach (string task in tasks.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (task == "desktopicon")
                {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    Directory.CreateDirectory(desktop);
                    string link = Path.Combine(desktop, "书笙乐谱Pro.url");
                    // Writes a .url shortcut, whereas Inno Setup creates .lnk desktop icons.
                    File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + new Uri(app).AbsoluteUri + "\r\n");
                    Log("desktopicon: " + link);
                }
                else if (task == "associate")
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Classes\\.ssscore"))
                        k.SetValue("", "SSScore.Score");
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Classes\\SSScore.Score\\shell\\open\\command"))
                        k.SetValue("", "\"" + app + "\" \"%1\"");
                    Log("associate: .ssscore opens with " + app);
                }
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                // Inno Setup also records an UninstallString and other values here.
                k.SetValue("DisplayName", "书笙乐谱Pro");
                k.SetValue("InstallLocation", dir);
            }
            Log("Uninstall entry: HKCU\\" + UninstallKey);
            return 0;
        }
        catch (Exception ex)
        {
            Log("Failed: " + ex.Message);
            return 1;
        }
    }

    static void Log(string line)
    {
        if (String.IsNullOrEmpty(_log)) Console.WriteLine(line);
        else File.AppendAllText(_log, line + Environment.NewLine);
    }
}
