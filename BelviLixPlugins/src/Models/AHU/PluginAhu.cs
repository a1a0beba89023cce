using System.Collections.Generic;

namespace BelviLix.Plugins.Models.AHU
{
    /// <summary>
    /// An air handling unit and its duct connections.
    /// </summary>
    public class PluginAhu
    {
        public List<AhuConnection> Connections { get; set; }
    }
}
