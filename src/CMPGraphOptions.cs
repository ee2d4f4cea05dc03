/*
 * Holds one string key setting, marked for the "Cms" configuration section.
 */
using EPiServer.ServiceLocation;

namespace EPiServer.Cms.WelcomeIntegration.Graph
{
    [Options(ConfigurationSection = "Cms")]
    public class CMPGraphOptions
    {
        public string SingleKey { get; set; } = string.Empty;
    }
}
