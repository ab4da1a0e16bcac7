// Stand-in for the string helpers of the obfuscator the plugin was built with. They decode nothing:
// each returns its first argument as it is.
#pragma warning disable CS8981 // the helper keeps the lower-case name of the calls
namespace MelveVo.Plugin.Marketplace.Ebay
{
    internal static class PluginLogPart1
    {
        public static string GetString(string value, int key) => value;
    }
}

namespace MelveVo.Plugin.Marketplace.Ebay.Configuration
{
    internal static class c
    {
        public static string a(string value, int key) => value;
    }
}
