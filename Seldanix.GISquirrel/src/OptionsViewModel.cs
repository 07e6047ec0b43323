/*
 * Backs the options window. The constructor copies five user settings from Settings.Default into
 * plain properties that the window edits. OkCommand writes those five values back and raises Close
 * with true. CancelCommand only raises Close with false, so any edits stay in this view model and
 * the settings keep their previous values. Neither command saves the settings itself.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The user settings shown in the options window. They are copied here and written back to
    /// Settings.Default only on OK; the listener saves the settings whichever button closes.
    /// </summary>
    [ComVisible(false)]
    public class OptionsViewModel : ViewModelBase
    {
        /// <summary>
        /// The argument is true for OK and false for Cancel.
        /// </summary>
        internal delegate void CloseEventHandler(bool save);
        internal event CloseEventHandler Close;

        /// <summary>
        /// These are copies, not live links: a change here reaches Settings.Default only through
        /// OkCommand.
        /// </summary>
        public OptionsViewModel()
        {
            CommandTimeout = Settings.Default.CommandTimeout;
            PreserveIdentifierCase = Settings.Default.PreserveIdentifierCase;
            IdColumnNameDefaultToDb = Settings.Default.IdColumnNameDefaultToDb;
            MaintainOgcMetadata = Settings.Default.MaintainOgcMetadata;
            AllowComputedViewKeys = Settings.Default.AllowComputedViewKeys;
        }

        public override string WindowTitle
        {
            get { return Resources.OptionsWindowDisplayName; }
        }

        public int CommandTimeout { get; set; }

        public bool PreserveIdentifierCase { get; set; }

        public bool IdColumnNameDefaultToDb { get; set; }

        public bool MaintainOgcMetadata { get; set; }

        public bool AllowComputedViewKeys { get; set; }

        public ICommand OkCommand
        {
            get
            {
                // Each read of the property builds a new command. The command has no CanExecute,
                // so OK is always enabled.
                return new RelayCommand(param =>
                {
                    // All five values are written back before Close is raised, so a listener that
                    // saves on close persists the new values.
                    Settings.Default.CommandTimeout = CommandTimeout;
                    Settings.Default.PreserveIdentifierCase = PreserveIdentifierCase;
                    Settings.Default.IdColumnNameDefaultToDb = IdColumnNameDefaultToDb;
                    Settings.Default.MaintainOgcMetadata = MaintainOgcMetadata;
                    Settings.Default.AllowComputedViewKeys = AllowComputedViewKeys;
                    Close?.Invoke(true);
                });
            }
        }

        public ICommand CancelCommand
        {
            // Nothing is written back, so the edited properties are discarded along with the view
            // model.
            get { return new RelayCommand(param => Close?.Invoke(false)); }
        }
    }
}
