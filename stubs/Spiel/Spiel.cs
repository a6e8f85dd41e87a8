// Platzhalter für das Spiel (Release\Dragonica_Internal.exe), das dieses Projekt nicht hat und nicht
// nachbaut: Er schreibt nur eine Zeile mit Arbeitsordner und Argumenten in spiel-gestartet.txt in
// seinem Arbeitsordner und endet. So lässt sich sehen, dass der Launcher das Spiel gestartet hat.
using System;
using System.IO;

namespace Dragonica.Stubs
{
    public static class Spiel
    {
        private static void Main(string[] args)
        {
            string ordner = Environment.CurrentDirectory;
            File.AppendAllText(Path.Combine(ordner, "spiel-gestartet.txt"),
                ordner + "\t" + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
