/*
 * Backs the help window: OkCommand raises CloseHelpWindowEvent, OnlineHelpCommand opens the
 * support address from the resources, and the title is the assembly title followed by "Help". Both
 * commands are created on first read and reused.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel {
	[System.Runtime.InteropServices.ComVisible(false)]
	public class HelpViewModel : ViewModelBase {

		private RelayCommand _okCommand = null;
        private RelayCommand _onlineHelpCommand = null;

		#region Events

		internal event EventHandler CloseHelpWindowEvent;
		
		#endregion Events

		#region Properties

		public ICommand OkCommand {
			get {
				if (_okCommand == null) {
					_okCommand = new RelayCommand(Ok);
				}
				return _okCommand;
			}
		}
		/// <summary>
		/// Does nothing if no handler is attached.
		/// </summary>
		private void Ok(object param) {
			if (CloseHelpWindowEvent != null)
				CloseHelpWindowEvent(this, EventArgs.Empty);
		}

        public ICommand OnlineHelpCommand
        {
            get
            {
                if (_onlineHelpCommand == null)
                {
                    _onlineHelpCommand = new RelayCommand(OnlineHelp);
                }
                return _onlineHelpCommand;
            }
        }
        private void OnlineHelp(object param)
        {
            // Process.Start with an address string hands it to the shell, which opens it with the
            // default handler.
            Process.Start(Resources.SupportUrl);
        }

		public override string WindowTitle {
			get {
                // The title text comes from the assembly's AssemblyTitle attribute through
                // AboutViewModel's helper.
                return string.Format("{0} Help", AboutViewModel.GetAssemblyAttribute<System.Reflection.AssemblyTitleAttribute>("Title"));
			}
		}
		#endregion Properties

		#region Public Methods

        public HelpViewModel() {
		}
		#endregion Public Methods

	}
}
