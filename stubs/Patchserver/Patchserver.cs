// Platzhalter für den Patch-Server, den dieses Projekt nicht hat und nicht nachbaut: ein kleiner
// HTTP-Server auf 127.0.0.1, der einen Datenordner so ausliefert, wie der Launcher ihn abfragt.
// Jede Antwort wird aus dem Ordner berechnet:
//   /liste             "# version=V", dann je Datei unter Client/: Pfad TAB Größe TAB SHA-256
//   /datei/<pfad>      die Datei aus Client/ (404, wenn es sie nicht gibt)
//   /spielversion      spielversion.txt (erste Zeile die Version, danach die Update-Notizen)
//   /launcher-version  SHA-256 TAB Stand der Launcher-Datei, /launcher.exe die Datei selbst
//                      (beides 404, wenn keine Launcher-Datei genannt ist)
//   /vollpaket.zip     Client/ als Zip, die Einträge unter Client/
// Aufruf: Patchserver.exe PORT DATENORDNER [LAUNCHER.EXE]
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Dragonica.Stubs
{
    public class Patchserver : IDisposable
    {
        private readonly HttpListener _hoerer = new HttpListener();
        private readonly string _daten;
        private readonly string _launcher;

        public Patchserver(int port, string daten, string launcher)
        {
            _daten = daten;
            _launcher = launcher;
            _hoerer.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _hoerer.Start();
            new Thread(Schleife) { IsBackground = true }.Start();
        }

        private void Schleife()
        {
            while (true)
            {
                HttpListenerContext k;
                try { k = _hoerer.GetContext(); }
                catch { return; }
                try { Antworten(k); }
                catch { k.Response.StatusCode = 500; }
                finally { k.Response.Close(); }
            }
        }

        private void Antworten(HttpListenerContext k)
        {
            string pfad = k.Request.Url.AbsolutePath;
            string client = Path.Combine(_daten, "Client");
            if (pfad == "/liste") Text(k, Liste(client));
            else if (pfad.StartsWith("/datei/")) Datei(k, Path.Combine(client, Uri.UnescapeDataString(pfad.Substring(7))));
            else if (pfad == "/spielversion") Datei(k, Path.Combine(_daten, "spielversion.txt"));
            else if (pfad == "/launcher-version" && _launcher != null)
                Text(k, Pruefsumme(_launcher) + "\t" + File.GetLastWriteTime(_launcher).ToString("yyyy-MM-dd HH:mm"));
            else if (pfad == "/launcher.exe" && _launcher != null) Datei(k, _launcher);
            else if (pfad == "/vollpaket.zip")
            {
                string zip = Path.Combine(Path.GetTempPath(), "vollpaket-" + Guid.NewGuid().ToString("N") + ".zip");
                ZipFile.CreateFromDirectory(client, zip, CompressionLevel.Fastest, true);
                try { Datei(k, zip); }
                finally { File.Delete(zip); }
            }
            else k.Response.StatusCode = 404;
        }

        private string Liste(string client)
        {
            string version = File.ReadAllLines(Path.Combine(_daten, "spielversion.txt"))[0].Trim();
            var sb = new StringBuilder("# version=" + version + "\n");
            foreach (string datei in Directory.GetFiles(client, "*", SearchOption.AllDirectories))
            {
                string relativ = datei.Substring(client.Length + 1).Replace('\\', '/');
                sb.Append(relativ).Append('\t').Append(new FileInfo(datei).Length).Append('\t')
                  .Append(Pruefsumme(datei)).Append('\n');
            }
            return sb.ToString();
        }

        private static string Pruefsumme(string pfad)
        {
            using (var sha = SHA256.Create())
            using (FileStream f = File.OpenRead(pfad))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        }

        private static void Text(HttpListenerContext k, string text)
        {
            byte[] daten = Encoding.UTF8.GetBytes(text);
            k.Response.ContentType = "text/plain; charset=utf-8";
            k.Response.OutputStream.Write(daten, 0, daten.Length);
        }

        private static void Datei(HttpListenerContext k, string pfad)
        {
            if (!File.Exists(pfad)) { k.Response.StatusCode = 404; return; }
            using (FileStream f = File.OpenRead(pfad))
            {
                k.Response.ContentLength64 = f.Length;
                f.CopyTo(k.Response.OutputStream);
            }
        }

        public void Dispose()
        {
            _hoerer.Close();
        }

        private static void Main(string[] args)
        {
            using (new Patchserver(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("Patch-Server (Platzhalter) auf http://127.0.0.1:" + args[0] + "/ - Daten: " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
