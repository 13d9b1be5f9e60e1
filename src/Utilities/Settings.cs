/*
 * Resolves the per-user data folder under LocalApplicationData and creates it on every call, so
 * callers can write into it at once.
 */
using System;
using System.IO;

namespace Utilities
{
    public static class Settings
    {
        /// <summary>
        /// LocalApplicationData/torsaFen, created when missing.
        /// </summary>
        public static string GetUserDataDirectory()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torsaFen");
            Directory.CreateDirectory(path);
            return path;
        }

        public static string GetUserPluginsDirectory()
        {
            // Unlike the data folder, the plugins folder is not created here.
            return Path.Combine(GetUserDataDirectory(), "plugins");
        }
    }
}
