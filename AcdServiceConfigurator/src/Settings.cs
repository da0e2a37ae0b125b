using System.Collections.Generic;

namespace AcdServiceConfigurator
{
    /// <summary>
    /// Contents of settings.cfg: the ACD servers that the service collects from.
    /// </summary>
    public class Settings : XmlSerializable
    {
        public List<QuadroConfiguration> AcdServers = new List<QuadroConfiguration>();
    }
}
