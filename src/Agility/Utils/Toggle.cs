namespace Agility.Utils
{
    /// <summary>
    /// Off is 0 and On is 1, so the lock toggle reads as a number in ServerSync.
    /// </summary>
    public enum Toggle
    {
        Off = 0,
        On = 1
    }
}
