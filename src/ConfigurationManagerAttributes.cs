/// <summary>
/// Display hints for the settings entries, read by a settings manager plug-in when one is
/// installed; the mod hides its internal entries with it.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
}
