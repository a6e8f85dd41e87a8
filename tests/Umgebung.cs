/*
 * Builds a throwaway test folder holding its own Launcher.exe and launcher.ini, starts the
 * launcher there under mono, and offers helpers for files, the patch server and window handling
 * through xdotool. A port is reserved per instance and used both in the ini and by Patchserver, so
 * launcher and server meet on it. Dispose kills every process whose command line contains the
 * folder, including a relaunched one, waits for the launcher window to vanish, and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dragonica.Stubs;
using Xunit;

namespace Dragonica.Tests
{
    // Ein frischer Ordner mit Launcher.exe und eigener launcher.ini (Server 127.0.0.1, ein freier Port);
    // der Launcher wird darin gestartet, wie ihn Nutzer starten: mono Launcher.exe mit MONO_IOMAP=all.
    public sealed class Umgebung : IDisposable
    {
        public readonly string Ordner = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;

        public Umgebung(string ini = "")
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // so the patch server can bind it later.
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            Port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            Directory.CreateDirectory(Ordner);
            File.Copy(Gebaut("Launcher.exe"), Pfad("Launcher.exe"));
            // The caller's ini text comes first, followed by the Server and PatchPort lines.
            File.WriteAllText(Pfad("launcher.ini"), ini + "Server=127.0.0.1\nPatchPort=" + Port + "\n");
        }

        /// <summary>
        /// Built files such as Launcher.exe, the game stub and the daten folder are expected next
        /// to the test assembly.
        /// </summary>
        public static string Gebaut(string datei) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, datei); }

        public string Pfad(string relativ) { return Path.Combine(Ordner, relativ); }

        public string Log { get { return Lesen("launcher.log"); } }

        public string Lesen(string relativ)
        {
            // A missing file or folder gives an empty string rather than an exception, so polling
            // conditions can read files that do not exist yet.
            try { return File.ReadAllText(Pfad(relativ)); }
            catch (IOException) { return ""; }
        }

        // Die Beispieldaten aus stubs/daten mit dem gebauten Spiel-Platzhalter, als Datenordner des Patch-Servers
        public string Daten(string version)
        {
            string daten = Pfad("daten");
            Kopieren(Gebaut("daten"), daten);
            File.Copy(Gebaut("Dragonica_Internal.exe"), Path.Combine(daten, "Client/Release/Dragonica_Internal.exe"), true);
            File.WriteAllText(Path.Combine(daten, "spielversion.txt"), version + "\nErste Notiz\nZweite Notiz\n");
            return daten;
        }

        public static void Kopieren(string von, string nach)
        {
            foreach (string datei in Directory.GetFiles(von, "*", SearchOption.AllDirectories))
            {
                // Expects von without a trailing separator, because one extra character is cut for
                // the separator. For example, von "/a/daten" and file "/a/daten/Client/x" give
                // "Client/x".
                string ziel = Path.Combine(nach, datei.Substring(von.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                File.Copy(datei, ziel, true);
            }
        }

        public Patchserver Patchserver(string daten, string launcher)
        {
            return new Patchserver(Port, daten, launcher);
        }

        public Process Starte(string argumente)
        {
            var start = new ProcessStartInfo("mono", "\"" + Pfad("Launcher.exe") + "\" " + argumente)
            { WorkingDirectory = Ordner, UseShellExecute = false };
            // MONO_IOMAP=all lets mono resolve paths case-insensitively and with backslashes,
            // matching how users start the launcher.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        // Das erste Fenster mit diesem Titel abwarten
        public static string Fenster(string titel)
        {
            string fenster = "";
            Assert.True(Warte(() => (fenster = Xdotool("search --name \"" + titel + "\"")) != ""), "kein Fenster " + titel);
            // xdotool prints one window id per line, and only the first is used.
            return fenster.Split('\n')[0];
        }

        // Das Meldungsfenster mit diesem Titel abwarten und mit den Tasten beantworten
        public static void Antworten(string titel, string tasten)
        {
            Xdotool("windowfocus --sync " + Fenster(titel));
            Xdotool("key " + tasten);
        }

        public static string Xdotool(string argumente)
        {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", argumente)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Standard output is read to the end before waiting for exit, so a full pipe
                // cannot block xdotool.
                string aus = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return aus.Trim();
            }
        }

        public static bool Warte(Func<bool> bedingung, int sekunden = 60)
        {
            // Polls every 200 ms until the deadline, then checks once more, so a condition that
            // turns true right at the end still counts. Default: 60 seconds.
            DateTime ende = DateTime.Now.AddSeconds(sekunden);
            while (DateTime.Now < ende)
            {
                if (bedingung()) return true;
                Thread.Sleep(200);
            }
            return bedingung();
        }

        // Alle Launcher dieses Ordners beenden, auch einen nach der Selbstaktualisierung neu gestarteten
        public void Dispose()
        {
            // pkill -f matches the folder path anywhere in a command line, which catches every
            // launcher started from it.
            using (Process p = Process.Start("pkill", "-f " + Ordner)) p.WaitForExit();
            // Erst weiter, wenn sein Fenster fort ist - der nächste Test sucht es sonst mit
            Warte(() => Xdotool("search --name \"Dragonica Nostalgia\"") == "", 10);
            // Failures while deleting are ignored, so cleanup never makes a test fail.
            try { Directory.Delete(Ordner, true); } catch { }
        }
    }
}
