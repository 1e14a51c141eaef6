/*
 * Holds the launcher's fixed service addresses as compile-time constants: the install manifest
 * feed and the account service base.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DaldaRia
{
    internal static class LauncherSettings
    {
        // The hosted feed the launcher installs from.
        public const string ManifestUrl =
            "https://cdn.launcher.example/channels/stable.json";

        /// <summary>
        /// Account service base address, written without a trailing slash.
        /// </summary>
        public const string AuthUrl = "https://account.launcher.example";
    }
}
