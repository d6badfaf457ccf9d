/*
 * Loads and saves the station configuration as a single XML file, and falls back to a built-in
 * default whenever reading fails. Read and Write each build a fresh decoder or encoder for the
 * same relative file name and share one lock object, so file access through one handler instance
 * never overlaps. Read never returns null, and Write turns any exception into a false result after
 * logging it.
 */
using System;
using Dravolix.ModuleTestTool.Data.Interface;
using Logger;
using Shared.Helpers;
using Shared.Service;
using FpcCCore;

namespace Dravolix.ModuleTestTool.Data
{
    class TestStationConfigurationHandler: ITestStationConfigurationHandler
    {
        /// <summary>
        /// Relative file name shared by Read and Write, so whatever Write encodes is what the next
        /// Read decodes.
        /// </summary>
        private const string TestStationConfigurationFile = "TestStationConfiguration.xml";

        private readonly ILog _log;

        /// <summary>
        /// One shared instance is returned on every failed read, so changes a caller makes to it
        /// remain in later fallbacks from this handler. LogFileConfiguration, ControlSequences,
        /// LastUsedSequence and TestReportFolder are not set here and stay null.
        /// </summary>
        private readonly global::ModuleTestTool.Data.TestStationConfiguration _defaultTestStationConfiguration = new global::ModuleTestTool.Data.TestStationConfiguration
        {
            Identification = new global::ModuleTestTool.Data.IdentificationConfiguration(),
            GpioConfiguration = new global::ModuleTestTool.Data.GpioConfiguration(),
            LastUsedProduct = EnumHelperStatic.GetEnumDescription(fpc_product_type_t.FPC_PRODUCT_MODULE_TEST_TOOL),
            LastUsedDevices = new LastUsedDeviceWrapper { Items = new System.Collections.Generic.List<LastUsedDevice>() },
            ShowStationConfigurationOnStartup = true,
            LogViewMode = LogViewModes.Normal
        };

        /// <summary>
        /// Serializes decode and encode calls within this handler instance only; other instances or
        /// processes are not covered.
        /// </summary>
        private readonly object _xmlFileLock = new object();

        public TestStationConfigurationHandler(ILog log)
        {
            if (log == null)
                throw new ArgumentNullException("log");

            _log = log;
        }

        /// <summary>
        /// Returns the decoded file, or the shared default when the decoder returns null or
        /// anything throws; both failure paths log the same message, and the exception path also
        /// logs the exception.
        /// </summary>
        public ITestStationConfiguration Read()
        {
            global::ModuleTestTool.Data.TestStationConfiguration result;
            try
            {
                var xmlFileDecoder = new XmlFileDecoder<global::ModuleTestTool.Data.TestStationConfiguration>(_log) {FilePath = TestStationConfigurationFile };
                // The lock covers only the file access; logging and the fallback happen outside
                // it.
                lock (_xmlFileLock)
                {
                    result = xmlFileDecoder.Decode();
                }
                if (result == null)
                {
                    _log.Error(string.Format("Reading {0} failed - Using default settings.", TestStationConfigurationFile), "Read");
                    result = _defaultTestStationConfiguration;
                }
            }
            catch (Exception exception)
            {
                _log.Error(string.Format("Reading {0} failed - Using default settings.", TestStationConfigurationFile), exception, "Read");
                result = _defaultTestStationConfiguration;
            }
            

            return result;
        }

        /// <summary>
        /// Casts to the concrete type before encoding and returns false only when something throws.
        /// </summary>
        public bool Write(ITestStationConfiguration testStationConfiguration)
        {
            try
            {
                var xmlFileEncoder = new XmlFileEncoder<global::ModuleTestTool.Data.TestStationConfiguration>(_log) {FilePath = TestStationConfigurationFile};
                lock (_xmlFileLock)
                {
                    xmlFileEncoder.Encode(testStationConfiguration as global::ModuleTestTool.Data.TestStationConfiguration);
                }

                // Reached only after Encode returned. With a null argument, either the encode or
                // this line throws, and the method returns false.
                _log.Debug(string.Format("Wrote LastUsedProduct:{0}", testStationConfiguration.LastUsedProduct), "Write");
            }
            catch (Exception exception)
            {
                _log.Error(string.Format("Failed to save {0}", TestStationConfigurationFile), exception, "Write");
                return false;
            }

            return true;
        }
    }
}
