/*
 * Stand-in for the host framework's options attribute: marks a settings class with the
 * configuration section it belongs to.
 */
using System;

namespace EPiServer.ServiceLocation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class OptionsAttribute : Attribute
    {
        public string ConfigurationSection { get; set; }
    }
}
