using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace JalviRio.ZalveRex.Rotator.Classes
{
    /// <summary>
    /// The saved connections, with their presets and background images, in an XML file in the
    /// user's application-data folder.
    /// </summary>
    public class Configuration
    {
        private static Configuration current;

        /// <summary>
        /// Loaded once; a new, empty configuration when there is no file.
        /// </summary>
        public static Configuration Current
        {
            get
            {
                if (current == null)
                {
                    var fileName = FileName;
                    if (File.Exists(fileName))
                        using (var stream = File.OpenRead(fileName))
                            current = (Configuration)new XmlSerializer(typeof(Configuration)).Deserialize(stream);
                    else
                        current = new Configuration();
                }
                return current;
            }
        }

        public List<Client.Device> Devices { get; set; } = new List<Client.Device>();

        /// <summary>
        /// The folders are named as the registry key that Client.Device opens, less its
        /// "HKEY_CURRENT_USER\Software" part.
        /// </summary>
        private static string FileName
        {
            get
            {
                if (Client.Device.Registry == null) new Client.Device(); // its constructor opens the key
                var folders = Client.Device.Registry.Name.Split('\\').Skip(2);
                return Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) }.Concat(folders).Concat(new[] { "Configuration.xml" }).ToArray());
            }
        }

        public void Save()
        {
            var fileName = FileName;
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (var stream = File.Create(fileName))
                new XmlSerializer(typeof(Configuration)).Serialize(stream, this);
        }
    }
}
