using System;

namespace IxraRio.Core
{
    /// <summary>
    /// Log sink, injected by the plug-in at load. Defaults to a no-op so Core stays
    /// testable without BepInEx.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Core code may call these before the plug-in assigns them; until then they do nothing.
        /// </summary>
        public static Action<string> Info = _ => { };
        public static Action<string> Warn = _ => { };
        public static Action<string> Error = _ => { };
        public static Action<string> Debug = _ => { };
    }
}
