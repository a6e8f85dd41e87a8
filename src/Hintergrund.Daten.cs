namespace Dragonica
{
    /// <summary>
    /// Daten des Hintergrundbilds: ein schlichtes Platzhalterbild (PNG, 1x1 in der Fensterfarbe),
    /// da das eigentliche Bild nicht vorliegt
    /// </summary>
    public static partial class Hintergrund
    {
        static Hintergrund()
        {
            _daten = new string[]
            {
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR42mMQEpEBAAB+AEMe3ZEzAAAAAElFTkSuQmCC",
            };
        }
    }
}
