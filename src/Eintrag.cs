/*
 * Plain record of one entry: a path, a long size, a hash string.
 */
namespace Dragonica
{
    public class Eintrag
    {
        public string Pfad;
        public long Groesse;
        public string Hash;
    }
}
