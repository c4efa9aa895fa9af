/*
 * Loads an XML configuration file and reads from it the process names and registry keys that other
 * code acts on. load_config must succeed before either getter returns entries; on a fresh instance
 * the empty document gives empty lists. Each process element contributes the text of its single
 * name child. Each registry_key element contributes its root and name texts as one pair.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Xml;

namespace scarecrow_core;

[SupportedOSPlatform("windows")]
partial class ConfigManager
{
    private const string DEFAULT_CONFIG_FILE = "scarecrow_conf.xml";

    private XmlDocument xml_config;

    public ConfigManager()
    {
        xml_config = new XmlDocument();
        // A null resolver stops the document from fetching external DTDs or entities while it
        // loads.
        xml_config.XmlResolver = null;

    }

    ~ConfigManager()
    {

    }

    /// <summary>
    /// A missing file returns false and keeps any previously loaded document. A malformed file
    /// makes Load throw, and that exception is not caught here. Passing null explicitly falls back
    /// to the default name, which resolves against the current working directory.
    /// </summary>
    public bool load_config(string config_file = DEFAULT_CONFIG_FILE)
    {
        Trace.WriteLine("Loading config from " + config_file, "info");

        if (config_file is null)
        {
            config_file = DEFAULT_CONFIG_FILE;
        }

        if (File.Exists(config_file))
        {
            Trace.WriteLine("Config file found", "info");
            xml_config.Load(config_file);
            return true;
        }
        else
        {
            Trace.WriteLine("Failed to find config file", "error");
            return false;
        }
    }

    /// <summary>
    /// GetElementsByTagName finds process elements at any depth. An element is skipped unless it
    /// has exactly one direct name child, so zero or two names both log and continue. Duplicate
    /// names are kept.
    /// </summary>
    public List<string> get_process_names()
    {
        XmlNodeList process_nodes = xml_config.GetElementsByTagName("process");

        List<string> process_node_values = new List<string>();

        foreach (XmlNode process_node in process_nodes)
        {
            XmlNodeList process_name_nodes = process_node.SelectNodes("name");

            if (process_name_nodes is null || process_name_nodes.Count != 1)
            {
                Trace.WriteLine("No processes found in config file", "info");
                continue;
            }

            string process_name = process_name_nodes[0].InnerText;

            process_node_values.Add(process_name);
        }

        return process_node_values;

    }

    /// <summary>
    /// Each pair is (root, name): root HKEY_LOCAL_MACHINE with name SOFTWARE\X becomes Key
    /// "HKEY_LOCAL_MACHINE", Value "SOFTWARE\X". An entry missing either child is skipped, and when
    /// there are several name children only the first is used.
    /// </summary>
    public List<KeyValuePair<string,string>> get_registry_keys()
    {
        XmlNodeList registry_key_nodes = xml_config.GetElementsByTagName("registry_key");

        List<KeyValuePair<string,string>> registry_entries = new List<KeyValuePair<string,string>>();

        foreach (XmlNode node in registry_key_nodes)
        {
            XmlNode registry_key_name_node = node.SelectSingleNode("name");
            XmlNode registry_key_root_node = node.SelectSingleNode("root");

            if(registry_key_name_node is null || registry_key_root_node is null)
            {
                Trace.WriteLine("No registry keys found in config file", "info");
                continue;
            }
            string root_node_value = registry_key_root_node.InnerText;
            string name_node_value = registry_key_name_node.InnerText;

            KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(
                root_node_value, 
                name_node_value
            );

            registry_entries.Add(kvp);

        }

        return registry_entries;
    }

}
