/*
 * Exposes a release number constant and read-only string properties, each of which returns
 * PluginLogPart1.GetString called with an empty string and its own fixed number.
 */
using System;

namespace MelveVo.Plugin.Marketplace.Ebay
{
    public static class PluginLog
    {
        /// <summary>
        /// As a const, this value is copied into referencing assemblies when they compile, so
        /// changing it needs those assemblies rebuilt.
        /// </summary>
        public const int ReleaseVersion = 106;

        public static string SystemName
        {
            // The getter calls GetString on every read; nothing is stored here.
            get { return PluginLogPart1.GetString("", 62973) ; }
        }

        public static string SystemName2
        {
            get { return PluginLogPart1.GetString("", 62326) ; }
        }

        public static string SystemName3
        {
            get { return PluginLogPart1.GetString("", 57434) ; }
        }
        
        public static string SystemName2All
        {
            get { return PluginLogPart1.GetString("", 57728) ; }
        }

        public static string Folder
        {
            get { return PluginLogPart1.GetString("", 62164); }
        }

        /// <summary>
        /// Date of the latest supported release of nopCommerce
        /// </summary>
        public static DateTime NopCommerceReleaseDate
        {
            //to how many nopCommerce release is this version compatible: https://docs.nopcommerce.com/en/upgrade/index.html
            get { return new DateTime(2025, 10, 20); }
        }
    }
}
