namespace Dragonica
{
    /// <summary>
    /// Bilder und sonstige Dateien in Base64 eingebettet
    /// </summary>
    public static partial class Hintergrund
    {
        private static System.Drawing.Image _bild;
        private static readonly string[] _daten;
        
        /// <summary>
        /// Bild mit dem Hintergrundbild in zusammen gesetzter Base64 liefern
        /// </summary>
        public static System.Drawing.Image Bild()
        {
            if (_bild == null)
            {
                // The pieces are joined in array order into one Base64 text, so their order must
                // stay unchanged.
                byte[] bilddaten = System.Convert.FromBase64String(string.Concat(_daten));
                // The stream must stay open while the image is used, so it is not disposed here.
                _bild = System.Drawing.Image.FromStream(new System.IO.MemoryStream(bilddaten));
            }
            // Every caller receives this same shared instance.
            return _bild;
        }
    }
}
