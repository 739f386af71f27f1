// Stand-in for the agent desktop host's configuration: the options the host was given, by name.
using System.Collections.Generic;

namespace Microsoft.Crm.UnifiedServiceDesk.Dynamics
{
    public static class Utility
    {
        public static Dictionary<string, string> Options { get; } = new Dictionary<string, string>();

        /// <summary>The option value set under that name, or null when it is unset.</summary>
        public static string GetConfigurationValue(string name) => Options.TryGetValue(name, out var value) ? value : null;
    }
}
