using System.Collections.Generic;

namespace JalveMex
{
    public static class GlobalConf
    {
        public static string windowTitle { get; set; } = "AGENT_UI_WINDOW";
        public static string windowNameIPC { get; set; } = "AGENT_WINDOW";
        /// <summary>
        /// One dictionary for the whole process; keys and values are plain strings.
        /// </summary>
        public static Dictionary<string, string> sessionParamsDict = new Dictionary<string, string>();
    }
}
