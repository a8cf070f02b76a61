// Stand-in for the Carpa system configuration: sections of the XML file SysConfig.xml in the site
// root, each read as an object by XmlSerializer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Serialization;

namespace Carpa.Configuration
{
	public static class ConfigManager
	{
		public static Config SysConfig
		{
			get { return new Config(Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, "SysConfig.xml")); }
		}
	}

	public class Config
	{
		private readonly Dictionary<string, ConfigSection> sections = new Dictionary<string, ConfigSection>();

		public Config(string fileName)
		{
			if (!File.Exists(fileName)) return;
			XmlDocument document = new XmlDocument();
			document.Load(fileName);
			foreach (XmlNode node in document.DocumentElement.ChildNodes)
				if (node is XmlElement) sections[node.Name] = new ConfigSection((XmlElement)node);
		}

		public IDictionary<string, ConfigSection> Sections
		{
			get { return sections; }
		}
	}

	public class ConfigSection
	{
		private readonly XmlElement element;

		public ConfigSection(XmlElement element)
		{
			this.element = element;
		}

		/// <summary>The section's first child element, deserialized as T.</summary>
		public T GetObject<T>()
		{
			XmlElement child = element.FirstChild as XmlElement ?? element;
			return (T)new XmlSerializer(typeof(T), new XmlRootAttribute(child.Name)).Deserialize(new XmlNodeReader(child));
		}
	}
}
