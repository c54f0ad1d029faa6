/*
 * Holds the app settings that XmlSerializer reads and writes, under a root element named Model.
 * Language is an attribute, and each list is written as a wrapper element with one child per item.
 * The property initialisers supply defaults, so an element or attribute missing from the file
 * leaves its default in place.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Calvomex.ModManager.Models
{
    /// <summary>
    /// Serialize using the XmlSerializer so every property name matches the schema.
    /// </summary>
    [XmlRoot("Model")]
    public class AppConfig
    {
        [XmlAttribute("Language")]
        public string Language { get; set; } = "en-US";

        [XmlElement("Options")]
        public OptionsConfig Options { get; set; } = new OptionsConfig();

        [XmlArray("Clients")]
        [XmlArrayItem("Client")]
        public List<ClientConfig> Clients { get; set; } = new List<ClientConfig>();

        /// <summary>
        /// Mod groups currently folded out of view, so the layout survives a restart.
        /// </summary>
        [XmlArray("CollapsedGroups")]
        [XmlArrayItem("Group")]
        public List<string> CollapsedGroups { get; set; } = new List<string>();

        /// <summary>
        /// Mods folded out of view, so the layout survives a restart.
        /// </summary>
        [XmlArray("CollapsedMods")]
        [XmlArrayItem("Mod")]
        public List<string> CollapsedMods { get; set; } = new List<string>();

        /// <summary>
        /// Packages the user has already seen.
        /// </summary>
        [XmlArray("SeenPackages")]
        [XmlArrayItem("Package")]
        public List<string> SeenPackages { get; set; } = new List<string>();
    }

    /// <summary>
    /// One game install, stored as three attributes on a Client element; IsActive is written as
    /// true or false.
    /// </summary>
    public class ClientConfig
    {
        [XmlAttribute("Path")]
        public string Path { get; set; }

        [XmlAttribute("IsActive")]
        public bool IsActive { get; set; }

        [XmlAttribute("Source")]
        public string Source { get; set; }
    }
}
