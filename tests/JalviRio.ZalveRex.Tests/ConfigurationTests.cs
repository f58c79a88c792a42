/*
 * Checks that saving the shared Configuration writes a device with its presets and background
 * image to Configuration.xml under the application data folder, by reading the file back with a
 * separate XmlSerializer.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using JalviRio.ZalveRex.Rotator.Classes;
using JalviRio.ZalveRex.Rotator.Client;
using Xunit;

namespace JalviRio.ZalveRex.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void Save_KeepsDevicesWithPresetsAndBackground()
        {
            // Saving writes under HOME, so this test runs only with the test command's private
            // HOME.
            StandIn.RequireTestCommand();
            var configuration = Configuration.Current;
            // Current hands out the same instance on every access.
            Assert.Same(configuration, Configuration.Current);
            var preset = new Preset { Name = "Europe", Azimuth = "45" };
            var device = new Device("Home", "10.0.0.5", 9006) { BackgroundImage = "map.png" };
            device.Presets = new System.Collections.Generic.List<Preset> { preset.Clone() };
            configuration.Devices.Add(device);
            configuration.Save();

            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Single fails if the search finds no file or more than one.
            var file = Directory.GetFiles(folder, "Configuration.xml", SearchOption.AllDirectories).Single();
            Configuration saved;
            using (var stream = File.OpenRead(file))
                saved = (Configuration)new XmlSerializer(typeof(Configuration)).Deserialize(stream);
            var loaded = saved.Devices.Single();
            Assert.Equal(new object[] { "Home", "10.0.0.5", 9006, "map.png" }, new object[] { loaded.Name, loaded.Address, loaded.Port, loaded.BackgroundImage });
            Assert.Equal("Europe", loaded.Presets.Single().Name);
            Assert.Equal("45", loaded.Presets.Single().Azimuth);
            // Clone gave the device its own Preset object rather than the original.
            Assert.NotSame(preset, device.Presets[0]);
        }
    }
}
