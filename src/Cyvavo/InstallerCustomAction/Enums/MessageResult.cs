namespace Cyvavo.InstallerCustomAction.Enums
{
    /// <summary>
    /// Návratová hodnota custom akce: OK pokračuje, FAIL ukončí instalaci jako neúspěšnou
    /// </summary>
    public enum MessageResult
    {
        OK = 0,
        FAIL = 1
    }
}
