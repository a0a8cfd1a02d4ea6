/*
 * Starts the loaded update as soon as this view model is built. The logger callback and the power
 * off/on question are bound to the UI dispatcher. holder.Run then works on a worker task over a
 * new serial connection to the selected port. When the run ends, whether normally or by exception,
 * Running clears and the result text is set, which re-enables the main menu.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DataProtocol;
using DataProtocol.Communication;
using UpdaterApp.Helper;
using UpdaterFacade.GUI.View;
using UpdaterFacade.Resource;
using UpdaterFacade.Updater;

namespace UpdaterApp.GUI.ViewModel
{
    /// <summary>
    /// The update page: runs the state machine's update over the selected port on a worker
    /// thread as soon as it is built, and shows the log and the result.
    /// </summary>
    public class UpdateBaseViewModel : StaticUserControlBaseViewModel
    {
        /// <summary>
        /// Captured while the constructor runs on the UI thread; the worker and logger callbacks
        /// use it to reach the bound properties.
        /// </summary>
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private string logText = "";
        private string resultText;
        private bool running = true;

        public UpdateBaseViewModel(CStateMachine stateMachine, ComSelector comSelector)
        {
            Translate();
            ResultText = Strings.GUI_UpdateRunning;
            CLogger logger = stateMachine.Logger;
            UpdaterHolder holder = stateMachine.UpdaterHolder;
            // InvokeAsync lets the logger's thread carry on without waiting for the UI to append
            // the text.
            logger.setCallback(msg => dispatcher.InvokeAsync(() => LogText += msg));
            // Invoke rather than InvokeAsync, because the holder needs the answer: the worker
            // waits until the user clicks OK (true) or Cancel (false).
            holder.PowerOffOnQuestion = () => dispatcher.Invoke(
                () => MessageBox.Show(Strings.GUI_PowerOffOnQuestion, "Updater", MessageBoxButton.OKCancel) == MessageBoxResult.OK);
            // The port name is read once, on the UI thread, before the task starts.
            string port = comSelector.GetShortSelectedComPort();
            Task.Run(() =>
            {
                bool succeeded;
                try
                {
                    succeeded = holder.Run(new CSerialPortCommunication(port, logger));
                }
                catch (Exception ex)
                {
                    logger.Log(this, ex.ToString());
                    succeeded = false;
                }
                // Lets the last log lines reach the page before the result.
                logger.waitForFinish();
                dispatcher.InvokeAsync(() =>
                {
                    Running = false;
                    ResultText = succeeded ? Strings.GUI_UpdateSucceeded : Strings.GUI_UpdateFailed;
                    // Makes WPF query CanExecute again, so the main menu command, which depends on
                    // Running being false, becomes enabled.
                    CommandManager.InvalidateRequerySuggested();
                });
            });
        }

        public string LogText
        {
            get { return logText; }
            set
            {
                logText = value;
                OnPropertyChanged("LogText");
            }
        }

        public string ResultText
        {
            get { return resultText; }
            set
            {
                resultText = value;
                OnPropertyChanged("ResultText");
            }
        }

        public bool Running
        {
            get { return running; }
            set
            {
                running = value;
                OnPropertyChanged("Running");
            }
        }

        /// <summary>
        /// The main menu waits for the end of the run.
        /// </summary>
        protected override bool CanGoToMainMenu
        {
            get { return !Running; }
        }

        public override void Translate()
        {
            MainTitle = Strings.GUI_UpdateTitle;
        }
    }
}
