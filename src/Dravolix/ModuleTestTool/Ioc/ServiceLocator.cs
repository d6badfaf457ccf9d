/*
 * Builds one Autofac container in the static constructor and hands out view models from it through
 * static properties; CleanUp disposes it when the application exits. Most services are singletons,
 * while the configure-station view model, sensor APIs, sequencer factory and image view models are
 * created anew on every resolve. Two registered delegate factories turn an FpcDeviceManaged plus a
 * StationConfiguration into a ConnectedDeviceViewModel: the view-model factory calls the device
 * factory, which picks the native sensor back-end by device type and parses the station's sequence
 * and sequence-control XML files on each call.
 */
using Autofac;
using Dravolix.ModuleTestTool.Data;
using Dravolix.ModuleTestTool.Data.Interface;
using Dravolix.ModuleTestTool.Model;
using Dravolix.ModuleTestTool.Service;
using Dravolix.ModuleTestTool.Service.Interface;
using Dravolix.ModuleTestTool.Threading;
using Dravolix.ModuleTestTool.Threading.Interface;
using Dravolix.ModuleTestTool.ViewModel;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using DravolixCCore.Imaging.Interface;
using Imaging;
using Logger;
using Logger.Log4Net;
using SensorApiNet;
using SensorApiNet.Enums;
using SensorApiNet.Interface;
using SensorApiNet.Model;
using SensorApiNet.Model.Interface;
using Sequencer.Data;
using Sequencer.Data.Interface;
using Sequencer.Enums;
using Sequencer.Models;
using Sequencer.Models.Interface;
using TestsModule.Data;
using TestsModule.Data.Interface;

namespace Dravolix.ModuleTestTool.Ioc
{
    public class ServiceLocator
    {

        private static readonly IContainer Container;
        /// <summary>
        /// Runs once, before the first access to any static member, so reading any property or
        /// calling CleanUp builds the whole container first; an exception here makes every later
        /// access throw TypeInitializationException.
        /// </summary>
        static ServiceLocator()
        {
            var builder = new ContainerBuilder();

            // AutoActivate creates the dispatcher while Build runs, so the MvvmLight
            // DispatcherHelper is initialized on whichever thread first touches ServiceLocator,
            // ahead of any view model that uses IDispatcher.
            builder.RegisterType<WpfDispatcher>().As<IDispatcher>().SingleInstance().AutoActivate();

            builder.RegisterType<Log>().As<ILog>().SingleInstance();
            builder.RegisterType<MainViewModel>().As<IMainViewModel>().SingleInstance();
            builder.RegisterType<MainWindowModel>().As<IMainWindowModel>().SingleInstance();

            builder.RegisterType<TestStationConfigurationHandler>().As<ITestStationConfigurationHandler>().SingleInstance();
            builder.RegisterType<SupportedFpcProducts>().As<ISupportedFpcProducts>().SingleInstance();

            // Not a singleton: each resolve, and so each read of the ConfigureTestStationViewModel
            // property, builds a new view model and a new AllConnectedDeviceList with fresh
            // instances of all four native sensor back-ends.
            builder.Register(context =>
                new ConfigureTestStationViewModel(context.Resolve<ILog>(),
                                                   context.Resolve<ITestStationConfigurationHandler>(),
                                                   context.Resolve<ISupportedFpcProducts>(),
                                                   new AllConnectedDeviceList(context.Resolve<ILog>(),
                                                       new SensorApiNativeDesktop(),
                                                       new SensorApiNativeSensorController(),
                                                       new SensorApiNativeMtc(),
                                                       new SensorApiNativeHcpUart()
                                                       ),
                                                        context.Resolve<IDispatcher>(),
                                                        context.Resolve<IMessageBoxService>())
                ).As<IConfigureTestStationViewModel>();

            builder.RegisterType<ConfigureStationDialogService>().As<IConfigureStationDialogService>().SingleInstance();
            // Without SingleInstance these two are per-dependency, so each consumer receives its
            // own instance.
            builder.RegisterType<MessageBoxService>().As<IMessageBoxService>();
            builder.RegisterType<ExternalAppService>().As<IExternalAppService>();

            builder.RegisterType<ModuleTestToolViewModel>().As<IModuleTestToolViewModel>().SingleInstance();

            builder.RegisterType<CompanionChipConverter>().As<ICompanionChipConverter>().SingleInstance();
            // Callers must pass an DravolixDeviceType as a typed parameter, for example
            // Resolve<ISensorApi>(TypedParameter.From(type)). Without it, TypedAs throws.
            builder.Register((container, parameter) =>
            {
                var type = parameter.TypedAs<DravolixDeviceType>();

                var nativeSensorApiImplementation = GetSensorNativeImplementation(type);

                // Each resolve gets a new native back-end from GetSensorNativeImplementation,
                // while the companion chip converter and log are the shared singletons.
                return new SensorApi(nativeSensorApiImplementation, container.Resolve<ICompanionChipConverter>(), container.Resolve<ILog>());
            }).As<ISensorApi>();

            builder.Register((context) =>
            {
                // Wraps each Sequencer model in a SequencerAdapter so the factory hands out
                // ISequencer; the factory itself is rebuilt on every resolve, though the three
                // factories it receives are singletons.
                System.Func<Sequencer.Models.Sequencer, ISequencer> sequencerFunc = (sequencer) => new SequencerAdapter(sequencer);
                return new SequencerFactory(context.Resolve<ITestReportHelperFactory>(), context.Resolve<ITestRunnerFactory>(), context.Resolve<ITestReportFactory>(), sequencerFunc);
            }).As<ISequencerFactory>();

            builder.Register<System.Func<FpcDeviceManaged, global::ModuleTestTool.Data.StationConfiguration, IConnectedDeviceViewModel>>(container =>
                {
                    // The context passed to a registration delegate is only valid during that
                    // resolve, so a lasting IComponentContext is resolved here and captured for
                    // use whenever the returned delegate is later invoked.
                    var context = container.Resolve<IComponentContext>();
                    return (device, stationConfiguration) =>
                    {
                        // Resolved inside each call rather than once; its registration appears
                        // below, which works because the lookup happens at call time, after Build.
                        var connectedDeviceFactory = context.Resolve<System.Func<FpcDeviceManaged, global::ModuleTestTool.Data.StationConfiguration, Sequencer.Data.Interface.IConnectedDevice>>();
                        // Each call yields a new view model with its own IImageControlViewModel
                        // and ISequencerFactory, since both are registered per-dependency.
                        return new ConnectedDeviceViewModel(connectedDeviceFactory(device, stationConfiguration),
                                                            context.Resolve<ITestStationConfigurationHandler>(),
                                                            context.Resolve<IDispatcher>(),
                                                            context.Resolve<IImageControlViewModel>(),
                                                            context.Resolve<ILog>(),
                                                            context.Resolve<IRedGreenImageCreator>(),
                                                            context.Resolve<ISensorApiExceptionInterpreter>(), context.Resolve<ISequencerFactory>(), context.Resolve<IExternalAppService>());
                    };
                }
                );

            builder.Register<System.Func<FpcDeviceManaged, global::ModuleTestTool.Data.StationConfiguration, Sequencer.Data.Interface.IConnectedDevice>>(container =>
                {
                    var context = container.Resolve<IComponentContext>();
                    // Every call builds a new SensorApi and reads and parses both XML files from
                    // disk; nothing is cached between devices.
                    return (device, stationConfiguration) =>
                    {
                        // A device type outside the four handled cases throws
                        // ArgumentOutOfRangeException before any file is read.
                        var nativeSensorApiImplementation = GetSensorNativeImplementation(device.Type);
                        var sensorApi = new SensorApi(nativeSensorApiImplementation, context.Resolve<ICompanionChipConverter>(), context.Resolve<ILog>());
                        var testSettings = GetSequenceControlTestItems(stationConfiguration.SequenceControlFileName);
                        // Order matters: the control file's dictionary comes first, then its Test
                        // entry is added or replaced by the items of SequenceFileName, so e.g. a
                        // Test sequence X from the control file is discarded in favour of the main
                        // sequence file's items while the other entries stay.
                        testSettings[SequenceType.Test] = GetTestItemsAndLoadContent(stationConfiguration.SequenceFileName);
                        var connectedDevice = new Sequencer.Data.ConnectedDevice(sensorApi,
                                                                        device.SerialNumber,
                                                                        device.Type,
                                                                        stationConfiguration.ProductConfiguration,
                                                                        stationConfiguration.ProductionMode,
                                                                        stationConfiguration.IdentificationConfiguration.UniqueModuleIdSetting,
                                                                        stationConfiguration.LogFileConfiguration.LogFileSavingSetting,
                                                                        stationConfiguration.TestLevel,
                                                                        stationConfiguration.GpioConfiguration,
                            testSettings,
                            stationConfiguration.FixtureControlDllPath);

                        return connectedDevice;
                    };
                }
                );

            builder.RegisterType<ImageControlViewModel>().As<IImageControlViewModel>();
            builder.RegisterType<RedGreenImageCreator>().As<IRedGreenImageCreator>().SingleInstance();
            builder.RegisterType<TestReportHelperFactory>().As<ITestReportHelperFactory>().SingleInstance();
            builder.RegisterType<TestRunnerFactory>().As<ITestRunnerFactory>().SingleInstance();
            builder.RegisterType<TestReportFactory>().As<ITestReportFactory>().SingleInstance();
            builder.RegisterType<SensorApiExceptionInterpreter>().As<ISensorApiExceptionInterpreter>().SingleInstance();

            Container = builder.Build();
        }

        /// <summary>
        /// Disposing the container also disposes the disposable components it created; App.OnExit
        /// calls this, and resolving through the properties afterwards throws
        /// ObjectDisposedException.
        /// </summary>
        public static void CleanUp()
        {
            Container.Dispose();
        }

        /// <summary>
        /// Each property resolves on every read: singletons return the same instance each time,
        /// while ConfigureTestStationViewModel returns a new one per read.
        /// </summary>
        public static IMainViewModel MainViewModel => Container.Resolve<IMainViewModel>();

        public static IMainWindowModel MainWindowModel => Container.Resolve<IMainWindowModel>();

        public static IConfigureTestStationViewModel ConfigureTestStationViewModel =>
            Container.Resolve<IConfigureTestStationViewModel>();

        public static IModuleTestToolViewModel ModuleTestToolViewModel => Container.Resolve<IModuleTestToolViewModel>();

        /// <summary>
        /// Maps the device type to a newly created native implementation, e.g. Mtc2 gives
        /// SensorApiNativeMtc and HeliosUart gives SensorApiNativeHcpUart; any other value throws.
        /// </summary>
        private static ISensorApiNative GetSensorNativeImplementation(DravolixDeviceType type)
        {
            switch (type)
            {
                case DravolixDeviceType.Desktop:
                    return new SensorApiNativeDesktop();
                case DravolixDeviceType.SensorController:
                    return new SensorApiNativeSensorController();
                case DravolixDeviceType.Mtc2:
                    return new SensorApiNativeMtc();
                case DravolixDeviceType.HeliosUart:
                    return new SensorApiNativeHcpUart();
                default:
                    throw new System.ArgumentOutOfRangeException($"Unknown value for {nameof(type)} : {type}");
            }
        }

        /// <summary>
        /// Parses one sequence XML file into TestItems and then loads the parameter content into
        /// them; parser and loader are created per call, so nothing is shared between calls.
        /// </summary>
        private static TestItems GetTestItemsAndLoadContent(string sequenceFileName)
        {
            IXmlHelper xmlHelper = new XmlHelper();
            ISequenceXmlParser parser = new SequenceXmlParser(xmlHelper, new TestXmlParser(xmlHelper));
            ITestParameterContentLoader testParameterContentLoader = new TestParameterContentLoader();
            var testItems = parser.Parse(sequenceFileName);

            testParameterContentLoader.Load(testItems);
            return testItems;
        }

        /// <summary>
        /// Parses a sequence-control file (the caller passes SequenceControlFileName) into one
        /// ITestItems per SequenceType and loads content into every entry; an empty dictionary
        /// skips loading and is returned as is.
        /// </summary>
        private static System.Collections.Generic.Dictionary<SequenceType, ITestItems> GetSequenceControlTestItems(
            string sequenceFileName)
        {
            IXmlHelper xmlHelper = new XmlHelper();
            ISequenceXmlParser sequenceParser = new SequenceXmlParser(xmlHelper, new TestXmlParser(xmlHelper));
            ISequenceControlXmlParser sequenceControlParser = new SequenceControlXmlParser(xmlHelper, sequenceParser);
            ITestParameterContentLoader testParameterContentLoader = new TestParameterContentLoader();

            var testItems = sequenceControlParser.Parse(sequenceFileName);

            foreach (var v in testItems.Values)
            {
                testParameterContentLoader.Load(v);
            }

            return testItems;
        }
    }
}
