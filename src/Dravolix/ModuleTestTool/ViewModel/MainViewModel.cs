using System;
using System.Windows.Input;
using Dravolix.ModuleTestTool.Service.Interface;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using Dravolix.ModuleTestTool.ViewModel.Messages;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Logger;

namespace Dravolix.ModuleTestTool.ViewModel
{
    /// <summary> Implementation for the MainViewModel so that IMainViewModel can be used in the View for data binding. </summary>
    public class MainViewModel : ViewModelBase, IMainViewModel
    {
        #region Fields

        private readonly IConfigureStationDialogService _configureStationDialogService;

        private bool _isUiEnabled;

        #endregion


        #region Constructor

        /// <summary> Constructor for the MainViewModel. </summary>
        /// <param name="log">an instance of ILog, a log class</param>
        public MainViewModel(ILog log)
        {
            // The log is only used here, but a missing logger still fails construction rather than
            // being ignored.
            if (log == null) throw new ArgumentNullException(nameof(log));

            log.Debug($"{nameof(MainViewModel)} created");
            LoadedCommand = new RelayCommand(OnViewLoaded);

            // The UI starts disabled and is enabled only once the view reports it has loaded.
            IsUiEnabled = false;
        }

        #endregion


        #region Properties

        public bool IsUiEnabled
        {
            get => _isUiEnabled;
            private set => Set(ref _isUiEnabled, value);
        }

        /// <summary>Gets the LoadedCommand.</summary>
        /// <value>The LoadedCommand.</value>
        public ICommand LoadedCommand { get; }

        #endregion


        #region Methods

        #region Event handlers
        /// <summary>
        /// Broadcasts ViewLoaded so other view models can start work that needs the window, such as
        /// the station configuration dialog.
        /// </summary>
        private void OnViewLoaded()
        {
            IsUiEnabled = true;

            MessengerInstance.Send(new ApplicationMessage { MessageType = MessageType.ViewLoaded });
        }

        #endregion
        #endregion


    }
}
