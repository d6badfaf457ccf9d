using System;
using ModuleTestTool.Data;
using Logger;
using Shared.Service;

namespace ModuleTestTool.Data
{
    /// <summary>
    /// Handles reading and writing the test-station configuration
    /// </summary>
    internal class TestStationConfigurationHandler
    {
        /// <summary>
        /// Relative path, so the file is resolved against the process working directory.
        /// </summary>
        private const string TestStationConfigurationFile = "TestStationConfiguration.xml";
        private readonly ILog _log;
        /// <summary>
        /// One shared default instance is returned on every failed read, so changes made to it
        /// carry over to later failures.
        /// </summary>
        private readonly TestStationConfiguration _defaultTestStationConfiguration = new TestStationConfiguration
        {
            Identification = new IdentificationConfiguration(),
            OtpConfiguration = new OtpConfiguration()
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="TestStationConfigurationHandler"/> class.
        /// </summary>
        /// <param name="log">The log.</param>
        public TestStationConfigurationHandler (ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Reads the and returns the test-station configuration
        /// </summary>
        public TestStationConfiguration Read()
        {
            TestStationConfiguration testStationConfiguration;
            try
            {
                // A null result and an exception are both treated as a failed read and fall back
                // to the default.
                testStationConfiguration =
                    new XmlFileDecoder<TestStationConfiguration>(_log) {FilePath = TestStationConfigurationFile}
                        .Decode();
                if (testStationConfiguration == null)
                {
                    _log.Error("Reading TestStationConfiguration.xml failed - Using default settings.");
                    testStationConfiguration = _defaultTestStationConfiguration;
                }
            }
            catch (Exception)
            {
                // The exception itself is not logged, only that the read failed.
                _log.Error("Reading TestStationConfiguration.xml failed - Using default settings.");
                testStationConfiguration = _defaultTestStationConfiguration;
            }

            return testStationConfiguration;
        }

        /// <summary>
        /// Writes the test-station configuration to file and returns success
        /// </summary>
        /// <param name="testStationConfiguration">The test-station configuration to write</param>
        /// <returns>If the test-station configuration was successfully written to te file</returns>
        public bool Write (TestStationConfiguration testStationConfiguration)
        {
            try
            {
                // Any exception from encoding is reported as false instead of being rethrown to
                // the caller.
                new XmlFileEncoder<TestStationConfiguration>(_log) {FilePath = TestStationConfigurationFile}
                    .Encode(testStationConfiguration);
            }
            catch (Exception)
            {
                _log.Error("Failed to save TestStationConfiguration.xml");
                return false;
            }
            return true;
        }
    }
}
