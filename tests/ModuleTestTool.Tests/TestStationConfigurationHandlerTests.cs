/*
 * Checks that TestStationConfigurationHandler writes TestStationConfiguration.xml and reads it
 * back. A missing or truncated file must instead give the defaults. Each case runs inside a fresh
 * TemporaryWorkingDirectory, because the handler and the test both use that relative file name.
 */
using System.Collections.Generic;
using System.IO;
using Dravolix.ModuleTestTool.Data;
using Dravolix.ModuleTestTool.Data.Interface;
using Logger.Log4Net;
using ModuleTestTool.Data;
using ProdTestLibNet.Enums;
using Xunit;

namespace ModuleTestTool.Tests
{
    [Collection("Working directory")]
    public class TestStationConfigurationHandlerTests
    {
        [Fact]
        public void WrittenConfigurationIsReadBack()
        {
            using (new TemporaryWorkingDirectory())
            {
                // Every value here differs from the defaults the second test expects, for example
                // Engineering rather than Normal. A read that fell back to defaults would
                // therefore fail the asserts.
                var configuration = new global::ModuleTestTool.Data.TestStationConfiguration
                {
                    Identification = new IdentificationConfiguration { UserInputFilter = "^M[0-9]+$" },
                    ControlSequences = new ControlSequenceWrapper
                    {
                        Items = new List<ControlSequence> { new ControlSequence { Name = "Standard", Path = "ControlSequences/Standard.xml" } },
                        SelectedSequence = "Standard"
                    },
                    TestLevel = fpc_test_level_t.FPC_TEST_LEVEL_ENGINEERING,
                    LastUsedProduct = "KESTREL sensor module",
                    LastUsedDevices = new LastUsedDeviceWrapper { Items = new List<LastUsedDevice> { new LastUsedDevice { Serial = "K-1" } } },
                    LogViewMode = LogViewModes.Engineering
                };

                // Write reports success as a bool. A second handler does the read, so the values
                // must come back through the file, not from the writer's state.
                Assert.True(new TestStationConfigurationHandler(new Log()).Write(configuration));
                var read = new TestStationConfigurationHandler(new Log()).Read();

                Assert.Equal("^M[0-9]+$", read.Identification.UserInputFilter);
                Assert.Equal("ControlSequences/Standard.xml", read.ControlSequences.Items[0].Path);
                Assert.Equal("Standard", read.ControlSequences.SelectedSequence);
                Assert.Equal(fpc_test_level_t.FPC_TEST_LEVEL_ENGINEERING, read.TestLevel);
                Assert.Equal("KESTREL sensor module", read.LastUsedProduct);
                // Assert.Single also fails if the device list was duplicated on the round trip.
                Assert.Equal("K-1", Assert.Single(read.LastUsedDevices.Items).Serial);
                Assert.Equal(LogViewModes.Engineering, read.LogViewMode);
            }
        }

        /// <summary>
        /// null leaves no file at all. The second case is XML cut off inside an open element.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("<TestStationConfigurationSettings><TestLevel>")]
        public void MissingOrBrokenFileGivesTheDefaults(string content)
        {
            using (new TemporaryWorkingDirectory())
            {
                if (content != null)
                    File.WriteAllText("TestStationConfiguration.xml", content);

                var read = new TestStationConfigurationHandler(new Log()).Read();

                Assert.True(read.ShowStationConfigurationOnStartup);
                Assert.Equal("Module Test Tool", read.LastUsedProduct);
                Assert.Equal(LogViewModes.Normal, read.LogViewMode);
                Assert.NotNull(read.Identification);
                // The defaults give an empty device list, not a null one.
                Assert.Empty(read.LastUsedDevices.Items);
            }
        }
    }
}
