namespace Cyvavo.InstallerCustomAction.Enums
{
    /// <summary>
    /// Druh záznamu v logu instalátoru, podle něj Logger volí prefix a typ zprávy
    /// </summary>
    public enum LogType
    {
        CustomActionError,
        SqlInfoError,
        SqlFatalError,
        ValidationError,
        ValidationResult,
        IncorrectPropertyValue
    }
}
