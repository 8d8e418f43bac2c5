/*
 * Stores the agent's settings as indented JSON in a per-user local application data folder and
 * reads them back at startup. Load uses the saved file only when it deserializes to a config with
 * Activated true. Otherwise it builds an unactivated config from app settings defaults. Save
 * creates the folder if needed and overwrites the file. Delete removes the file, so the next Load
 * falls back to defaults.
 */
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace FaceAgent.Services
{
    public class AgentConfig
    {
        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DigitalFaceAgent");

        private static readonly string ConfigFile = Path.Combine(ConfigDir, "agent-config.json");

        public string PortalUrl { get; set; }
        public string AgentKey { get; set; }
        public string AgentId { get; set; }
        public string EmpresaNombre { get; set; }
        public int EmpresaId { get; set; }
        /// <summary>
        /// The 10 applies to new instances and to JSON that lacks this field. The fallback in Load
        /// uses 30 instead when the setting is missing or not an integer, so "abc" gives 30.
        /// </summary>
        public int PollIntervalSeconds { get; set; } = 10;
        public bool Activated { get; set; }

        public static AgentConfig Load()
        {
            // Primero intentar cargar desde AppData (configuracion persistida tras activacion)
            if (File.Exists(ConfigFile))
            {
                var json = File.ReadAllText(ConfigFile);
                var config = JsonConvert.DeserializeObject<AgentConfig>(json);
                // A file that deserializes to null, or one saved with Activated false, is ignored
                // in favour of the defaults below.
                if (config != null && config.Activated)
                    return config;
            }

            // Si no, config parcial con los valores por defecto de app.config
            return new AgentConfig
            {
                PortalUrl = ConfigurationManager.AppSettings["PortalUrl"] ?? "https://agent-portal.example",
                AgentKey = ConfigurationManager.AppSettings["AgentKey"] ?? "",
                PollIntervalSeconds = int.TryParse(ConfigurationManager.AppSettings["PollIntervalSeconds"], out var poll) ? poll : 30
            };
        }

        public void Save()
        {
            // Creating the folder first lets the first Save after activation succeed.
            if (!Directory.Exists(ConfigDir))
                Directory.CreateDirectory(ConfigDir);

            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(ConfigFile, json);
        }

        public static void Delete()
        {
            if (File.Exists(ConfigFile))
                File.Delete(ConfigFile);
        }
    }
}
