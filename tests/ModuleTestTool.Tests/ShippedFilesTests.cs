/*
 * Reads the TestStationConfiguration.xml copied beside the test assembly and checks that every
 * section the station setup needs is present and not null. It changes the process's current
 * directory, so it sits in the "Working directory" collection and restores the directory in
 * finally.
 */
using System;
using System.IO;
using Dravolix.ModuleTestTool.Data;
using Logger.Log4Net;
using Xunit;

namespace ModuleTestTool.Tests
{
    [Collection("Working directory")]
    public class ShippedFilesTests
    {
        [Fact]
        public void ShippedConfigurationHasEverySectionTheStationSetupReads()
        {
            // Kept so the finally block can put back the directory that the other tests in the
            // collection expect.
            var previous = Environment.CurrentDirectory;
            try
            {
                // The program's data files are copied beside the test assembly.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // A missing file would make Read return defaults. Checking for the file first
                // means the later checks test the shipped file, not the defaults.
                Assert.True(File.Exists("TestStationConfiguration.xml"));

                var configuration = new TestStationConfigurationHandler(new Log()).Read();

                Assert.NotNull(configuration.Identification);
                Assert.NotNull(configuration.LogFileConfiguration);
                var gpio = configuration.GpioConfiguration;
                Assert.NotNull(gpio);
                // All six pins and each pin's Direction must be present.
                foreach (var pin in new[] { gpio.Gpio0, gpio.Gpio1, gpio.Gpio2, gpio.Gpio3, gpio.Gpio4, gpio.Gpio5 })
                {
                    Assert.NotNull(pin);
                    Assert.NotNull(pin.Direction);
                }
                Assert.NotNull(configuration.ControlSequences);
                // The shipped file must list at least one control sequence, not just an empty
                // wrapper.
                Assert.NotEmpty(configuration.ControlSequences.Items);
                Assert.NotNull(configuration.LastUsedDevices);
                Assert.NotNull(configuration.LastUsedDevices.Items);
                // The default configuration names the Module Test Tool product instead.
                Assert.True(configuration.ShowStationConfigurationOnStartup);
                Assert.Equal("KESTREL sensor module", configuration.LastUsedProduct);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
        }
    }
}
