/// <summary>
/// Constant plugin identifier, display name and version string, kept together here.
/// </summary>
internal static class PluginInfo
{
    public const string PLUGIN_GUID = "com.jalnomex.dsp.bigtower";
    public const string PLUGIN_NAME = "BigTower";
    public const string PLUGIN_VERSION = "1.2.3";
}
