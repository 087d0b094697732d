// Stand-in for the maker's Tvt.XmlPackageProcessor library: a package and the loading of its
// descriptor file (the format is in the README).
using System;
using System.Linq;
using System.Xml;

namespace Tvt.XmlPackageProcessor
{
    public enum SeverityType { KEY, CRITICAL, RECOMMENDED, OPTIONAL }

    public enum RebootType { NONE, FORCED, SHUTDOWN }

    public class Severity
    {
        public SeverityType Type { get; set; }
    }

    public class Reboot
    {
        public RebootType Type { get; set; }
    }

    public class Cmdline
    {
        public string Commad { get; set; }
    }

    public class Install
    {
        public Cmdline[] Cmdline { get; set; }
    }

    public class PackageFile
    {
        public string Name { get; set; }
        public string CRC { get; set; }
    }

    public class Package
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
        public string InstalledVersion { get; set; }
        public bool Hide { get; set; }
        public Severity Severity { get; set; } = new Severity();
        public Reboot Reboot { get; set; } = new Reboot();
        public Install Install { get; set; } = new Install();
        public PackageFile[] InstallerFiles { get; set; } = new PackageFile[0];
        public PackageFile[] ReadmeFiles { get; set; } = new PackageFile[0];
        public PackageFile[] LicenseFiles { get; set; } = new PackageFile[0];
        public PackageFile[] ExternalFiles { get; set; } = new PackageFile[0];
        public string[] CoreqIds { get; set; } = new string[0];

        /// <summary>
        /// Reads a package descriptor; a file that is not one throws.
        /// </summary>
        public static Package Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement root = doc.DocumentElement;
            if (root.Name != "Package" || root.GetAttribute("id") == "")
            {
                throw new FormatException(file + " is not a package descriptor");
            }
            string reboot = root.GetAttribute("reboot");
            return new Package
            {
                Id = root.GetAttribute("id"),
                Name = root.GetAttribute("name"),
                Title = root["Title"] == null ? root.GetAttribute("name") : root["Title"].InnerText,
                Version = root.GetAttribute("version"),
                InstalledVersion = root.GetAttribute("installedVersion"),
                Hide = root.GetAttribute("hide") == "true",
                Severity = new Severity { Type = (SeverityType)Enum.Parse(typeof(SeverityType), root.GetAttribute("severity"), true) },
                Reboot = new Reboot { Type = reboot == "" ? RebootType.NONE : (RebootType)Enum.Parse(typeof(RebootType), reboot, true) },
                Install = new Install { Cmdline = root.SelectNodes("Cmdline").Cast<XmlElement>().Select(e => new Cmdline { Commad = e.InnerText }).ToArray() },
                InstallerFiles = Files(root, "Installer"),
                ReadmeFiles = Files(root, "Readme"),
                LicenseFiles = Files(root, "License"),
                ExternalFiles = Files(root, "External"),
                CoreqIds = root.SelectNodes("Coreq").Cast<XmlElement>().Select(e => e.GetAttribute("id")).ToArray()
            };
        }

        private static PackageFile[] Files(XmlElement root, string kind)
        {
            return root.SelectNodes(kind).Cast<XmlElement>()
                .Select(e => new PackageFile { Name = e.GetAttribute("name"), CRC = e.HasAttribute("crc") ? e.GetAttribute("crc") : null }).ToArray();
        }
    }
}
