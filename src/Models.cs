/*
 * Plain data holders: launcher settings that start with fixed defaults, and a server status reply.
 */
using System.Collections.Generic;

namespace HerobrineLauncher
{
    public class LauncherConfig
    {
        public string Nickname { get; set; }
        public int RamGB { get; set; }

        public LauncherConfig()
        {
            Nickname = "Player";
            RamGB = 4; // По умолчанию 4 ГБ
        }
    }

    public class ServerStatusResponse
    {
        public bool online { get; set; }
        public string version { get; set; }
        /// <summary>
        /// Entries are untyped objects, so each value must be cast before use.
        /// </summary>
        public Dictionary<string, object> players { get; set; }
    }
}
