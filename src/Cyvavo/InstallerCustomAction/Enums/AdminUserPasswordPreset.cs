namespace Cyvavo.InstallerCustomAction.Enums
{
    /// <summary>
    /// Volba hesla uživatele esti, hodnoty odpovídají vlastnosti ESTI_PASSWORD_CHOICE
    /// </summary>
    public enum AdminUserPasswordPreset
    {
        Default = 0,
        Current = 1,
        New = 2
    }
}
