/*
 * Read-only constants shared by the launcher: page and update server addresses, the game's launch
 * argument, executable and process names, and the instance cap.
 */
namespace AlnoRo.Models
{
    public static class Config
    {
        public static readonly string UpdateServerUrl = "https://vallevia.example";
        public static readonly string SiteUrl = "https://vallevia.example";
        public static readonly string GuiasUrl = "https://vallevia.example/guides";
        public static readonly string DoacaoUrl = "https://vallevia.example/donate";
        public static readonly string DiscordUrl = "https://discord.gg/example";
        public static readonly string LaunchArgument = "/play_vallevia_2026";
        /// <summary>
        /// The executable name is resolved against the base directory to start the game. The
        /// process name, without an extension, is what GetProcessesByName matches when counting.
        /// </summary>
        public static readonly string GameExecutableName = "main.exe";
        public static readonly string GameProcessName = "main";
        
        // Configurações para Multi-Client Seguro no Servidor
        public static readonly int MaxInstances = 3;
    }
}
