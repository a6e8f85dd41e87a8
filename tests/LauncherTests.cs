/*
 * End-to-end tests that copy the built Launcher.exe into a fresh Umgebung folder, run it under
 * mono, and judge it only by what it leaves behind: launcher.ini, launcher.log, files in the game
 * folder, and window titles found with xdotool. Most tests serve a data folder through Patchserver
 * on the Umgebung's port, while one answers with its own HttpListener. Because the launcher is a
 * separate process, every check polls with Umgebung.Warte or waits for the process to exit instead
 * of asserting once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// Die Tests teilen sich eine Anzeige und laufen nacheinander
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dragonica.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Takes the value of the first Ordner= line, trimmed so a trailing carriage return is
        /// dropped. It returns null when there is no such line, including when launcher.ini is
        /// missing, since Lesen then yields an empty string.
        /// </summary>
        private static string IniOrdner(Umgebung u)
        {
            foreach (string zeile in u.Lesen("launcher.ini").Split('\n'))
                if (zeile.StartsWith("Ordner=")) return zeile.Substring(7).Trim();
            return null;
        }

        /// <summary>
        /// Creates the layout the tests treat as a game folder: a Release subfolder holding the
        /// built Dragonica_Internal.exe.
        /// </summary>
        private static void SpielAnlegen(string ordner)
        {
            Directory.CreateDirectory(Path.Combine(ordner, "Release"));
            File.Copy(Umgebung.Gebaut("Dragonica_Internal.exe"), Path.Combine(ordner, "Release/Dragonica_Internal.exe"));
        }

        [Fact]
        public void Start_findet_den_Spielordner_neben_der_exe()
        {
            using (var u = new Umgebung())
            {
                SpielAnlegen(u.Pfad("Client"));
                // The game sits in Client beside Launcher.exe, and launcher.ini names no Ordner,
                // so the launcher must find the folder by itself and write it into the ini.
                using (u.Starte("/auto /nostart"))
                    Assert.True(Umgebung.Warte(() => IniOrdner(u) == u.Pfad("Client")), u.Lesen("launcher.ini"));
            }
        }

        [Fact]
        public void Von_Hand_eingetippter_Spielordner_wird_gespeichert()
        {
            using (var u = new Umgebung())
            {
                SpielAnlegen(u.Pfad("Spiel/Client"));
                using (u.Starte(""))
                {
                    // The game folder is two levels down (Spiel/Client). The test types only Spiel
                    // and expects the launcher to store the Client subfolder.
                    string fenster = Umgebung.Fenster("Dragonica Nostalgia");
                    // Ein Klick, bevor das Fenster Eingaben annimmt, geht verloren: dann noch einmal
                    Assert.True(Umgebung.Warte(() =>
                    {
                        // Clicks at a fixed position in the window, selects all, types the path
                        // and leaves the field with Tab. The whole sequence is retried for up to
                        // 30 seconds, each time waiting 3 seconds for the ini.
                        Umgebung.Xdotool("mousemove --window " + fenster + " 400 395 click 1");
                        Umgebung.Xdotool("key ctrl+a");
                        Umgebung.Xdotool("type " + u.Pfad("Spiel"));
                        Umgebung.Xdotool("key Tab");
                        return Umgebung.Warte(() => IniOrdner(u) == u.Pfad("Spiel/Client"), 3);
                    }, 30), u.Lesen("launcher.ini"));
                }
            }
        }

        [Fact]
        public void Update_Notizen_setzen_die_Version_in_den_Fenstertitel()
        {
            // The data folder's spielversion.txt begins with 7.3.1, and the test waits for any
            // window whose title contains that version.
            using (var u = new Umgebung())
            using (u.Patchserver(u.Daten("7.3.1"), null))
            using (u.Starte(""))
                Assert.True(Umgebung.Warte(() => Umgebung.Xdotool("search --name \"Version 7.3.1\"") != ""));
        }

        // Ein gewählter Ordner mit anderem Namen erhält das Paket samt Client darin
        [Theory]
        [InlineData(true, "Client")]
        [InlineData(true, "Spiel")]
        [InlineData(false, "Client")]
        public void Erstinstallation_nur_nach_Ja(bool ja, string ordner)
        {
            using (var u = new Umgebung())
            {
                string daten = u.Daten("1.0");
                Directory.CreateDirectory(u.Pfad(ordner));
                // The folder named in the ini exists but is empty, so the launcher has to ask
                // before installing. With "Spiel", the full package is expected to land in a
                // Client folder inside it.
                File.AppendAllText(u.Pfad("launcher.ini"), "Ordner=" + u.Pfad(ordner) + "\n");
                using (u.Patchserver(daten, null))
                using (Process p = u.Starte("/auto /nostart"))
                {
                    // Return presses the focused default button of the question. Tab Return moves
                    // the focus on first, which the test treats as the no answer.
                    Umgebung.Antworten("Neu installieren?", ja ? "Return" : "Tab Return");
                    if (ja)
                    {
                        Assert.True(p.WaitForExit(60000), u.Log);
                        // Config.ini ist danach schon auf den Server umgeschrieben
                        string paket = Path.Combine(daten, "Client"), spielordner = IniOrdner(u);
                        // Compares every package file byte for byte with its copy in the stored
                        // game folder, except Config.ini.
                        foreach (string datei in Directory.GetFiles(paket, "*", SearchOption.AllDirectories))
                            if (!datei.EndsWith("Config.ini")) Assert.Equal(File.ReadAllBytes(datei), File.ReadAllBytes(Path.Combine(spielordner, datei.Substring(paket.Length + 1))));
                    }
                    else
                    {
                        // After declining, the question must close, the launcher must still be
                        // running two seconds later, and the chosen folder must stay empty.
                        Assert.True(Umgebung.Warte(() => Umgebung.Xdotool("search --name \"Neu installieren?\"") == ""));
                        Thread.Sleep(2000);
                        Assert.False(p.HasExited);
                        Assert.Empty(Directory.GetFileSystemEntries(u.Pfad(ordner)));
                    }
                }
            }
        }

        [Fact]
        public void Selbstaktualisierung_tauscht_die_exe_und_startet_neu()
        {
            using (var u = new Umgebung())
            {
                string daten = u.Daten("1.0");
                Umgebung.Kopieren(Path.Combine(daten, "Client"), u.Pfad("Client"));
                string neu = u.Pfad("neu.exe");
                // Appending bytes to a copy of the running exe gives the server a launcher with a
                // different SHA-256, so an update is due.
                File.Copy(u.Pfad("Launcher.exe"), neu);
                File.AppendAllText(neu, "neue Fassung");
                using (u.Patchserver(daten, neu))
                using (u.Starte("/auto /nostart"))
                {
                    Assert.True(Umgebung.Warte(() => u.Log.Contains("Launcher ist aktuell.")), u.Log);
                    // The exe on disk must now equal the server's file, and no Launcher.exe.alt
                    // may be left over.
                    Assert.Equal(File.ReadAllBytes(neu), File.ReadAllBytes(u.Pfad("Launcher.exe")));
                    Assert.False(File.Exists(u.Pfad("Launcher.exe.alt")));
                }
            }
        }

        [Fact]
        public void Spiel_wird_gestartet_und_der_Launcher_schliesst()
        {
            using (var u = new Umgebung())
            {
                string daten = u.Daten("1.0");
                Umgebung.Kopieren(Path.Combine(daten, "Client"), u.Pfad("Client"));
                using (u.Patchserver(daten, null))
                using (Process p = u.Starte("/auto"))
                {
                    // The game stub writes spiel-gestartet.txt into its working directory, so this
                    // path shows the game ran with Client/Release as its working folder.
                    Assert.True(Umgebung.Warte(() => File.Exists(u.Pfad("Client/Release/spiel-gestartet.txt"))), u.Log);
                    Assert.True(p.WaitForExit(30000));
                }
            }
        }

        [Fact]
        public void Aktualisierung_laedt_was_fehlt_und_laesst_eigene_Dateien_stehen()
        {
            // The SpielPort line comes before the Server and PatchPort lines that the constructor
            // appends.
            using (var u = new Umgebung("SpielPort=12345\n"))
            {
                string daten = u.Daten("1.0");
                string client = Path.Combine(daten, "Client");
                Umgebung.Kopieren(client, u.Pfad("Client"));
                // Sets up one stale file, one missing file and one file the server does not list.
                // The first two must match the package afterwards, and config.xml must keep its
                // own text.
                File.WriteAllText(u.Pfad("Client/XML/Texte.xml"), "veraltet");
                File.Delete(u.Pfad("Client/XML/Karten.xml"));
                File.WriteAllText(u.Pfad("Client/Release/config.xml"), "meine Aufloesung");
                using (u.Patchserver(daten, null))
                using (Process p = u.Starte("/auto /nostart"))
                    Assert.True(p.WaitForExit(60000), u.Log);

                foreach (string datei in new[] { "XML/Texte.xml", "XML/Karten.xml" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(client, datei)), File.ReadAllBytes(u.Pfad("Client/" + datei)));
                Assert.Equal("meine Aufloesung", u.Lesen("Client/Release/config.xml"));
                string config = u.Lesen("Client/Config.ini");
                Assert.Contains("IP = 127.0.0.1\n", config);
                Assert.Contains("PORT = 12345\n", config);
                Assert.Contains("RANK_URL = http://127.0.0.1:8080/XmlRanking.asp", config);
                Assert.Contains("CashChargeURL = http://127.0.0.1:8080/cash", config);
                Assert.Contains("Release/Dragonica_Internal.exe|", u.Lesen("launcher-cache.txt"));
            }
        }

        [Fact]
        public void Aktualisierung_verwirft_Pfade_ausserhalb_und_falsche_Pruefsummen()
        {
            using (var u = new Umgebung())
            using (var server = new HttpListener())
            {
                SpielAnlegen(u.Pfad("Client"));
                string hash;
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("anders"))).Replace("-", "");
                // Both entries give size 5, which matches the "hallo" the server sends, but the
                // hash of "anders". The first entry is also meant to fail the path check, because
                // its path climbs out of the game folder, and the second the checksum check.
                string liste = "# version=1\n../draussen.txt\t5\t" + hash + "\nXML/falsch.xml\t5\t" + hash + "\n";
                server.Prefixes.Add("http://127.0.0.1:" + u.Port + "/");
                server.Start();
                new Thread(() =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext k;
                        try { k = server.GetContext(); } catch { return; }
                        string pfad = k.Request.Url.AbsolutePath;
                        byte[] antwort = Encoding.UTF8.GetBytes(pfad == "/liste" ? liste : "hallo");
                        // Only /liste and /datei/ are answered, so /spielversion and the
                        // launcher-version requests get 404.
                        if (pfad != "/liste" && !pfad.StartsWith("/datei/")) k.Response.StatusCode = 404;
                        else k.Response.OutputStream.Write(antwort, 0, antwort.Length);
                        k.Response.Close();
                    }
                }) { IsBackground = true }.Start();

                using (Process p = u.Starte("/auto /nostart"))
                    Assert.True(p.WaitForExit(60000), u.Log);

                Assert.False(File.Exists(u.Pfad("draussen.txt")));
                Assert.False(File.Exists(u.Pfad("Client/XML/falsch.xml")));
                Assert.Contains("Übersprungen (Pfad außerhalb des Spielordners): ../draussen.txt", u.Log);
                Assert.Contains("Fehlgeschlagen: XML/falsch.xml (Pruefsumme weicht ab)", u.Log);
            }
        }

        [Fact]
        public void Hintergrundbild_wird_aus_den_Daten_gelesen()
        {
            // The image must be readable from the string held in Hintergrund's static data.
            Assert.NotNull(Hintergrund.Bild());
        }
    }
}
