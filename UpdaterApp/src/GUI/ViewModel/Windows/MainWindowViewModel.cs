using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using UpdaterApp.GUI.Model;
using UpdaterApp.GUI.ViewModel.Pages;
using UpdaterApp.Helper;
using UpdaterFacade;

namespace UpdaterApp.GUI.ViewModel.Windows
{
    /// <summary>
    /// The main window: the current page, the scan for the board and the software ID it found.
    /// </summary>
    public class MainWindowViewModel : BaseViewModel
    {
        private readonly CStateMachine stateMachine;
        private readonly SoftwareIDDeterminator scanner;
        private readonly ArgsParser argsParser;
        private StaticUserControlBaseViewModel currentPageViewModel;
        private bool scanning;
        private ICommand scanCommand;

        public MainWindowViewModel(CStateMachine stateMachine, SoftwareIDDeterminator scanner, ArgsParser argsParser)
        {
            this.stateMachine = stateMachine;
            this.scanner = scanner;
            this.argsParser = argsParser;
            scanner.PropertyChanged += (sender, e) => OnPropertyChanged("SoftwareID");
        }

        public StaticUserControlBaseViewModel CurrentPageViewModel
        {
            get { return currentPageViewModel; }
            set
            {
                currentPageViewModel = value;
                OnPropertyChanged("CurrentPageViewModel");
            }
        }

        public string SoftwareID
        {
            get { return scanner.SoftwareID; }
        }

        public bool Scanning
        {
            get { return scanning; }
            set
            {
                scanning = value;
                OnPropertyChanged("Scanning");
            }
        }

        public ICommand ScanCommand
        {
            get
            {
                if (scanCommand == null)
                {
                    scanCommand = new RelayCommand(p => Scan(), p => !Scanning);
                }
                return scanCommand;
            }
        }

        /// <summary>
        /// Builds the view model of the given type and shows its page. The page's NavigateTo
        /// leads on to the next one.
        /// </summary>
        public void ShowPage(Type page)
        {
            StaticUserControlBaseViewModel viewModel;
            if (page == typeof(CustomPageViewModel))
            {
                viewModel = new CustomPageViewModel(stateMachine, scanner, argsParser);
            }
            else if (page == typeof(ProceduresPageViewModel))
            {
                viewModel = new ProceduresPageViewModel(stateMachine, scanner);
            }
            else if (page == typeof(UpdateBaseViewModel))
            {
                viewModel = new UpdateBaseViewModel(stateMachine, GlobalObjects.comObjectSelector.getComSelector());
            }
            else
            {
                viewModel = new LanguagePageViewModel();
            }
            viewModel.PropertyChanged += Page_PropertyChanged;
            CurrentPageViewModel = viewModel;
        }

        private void Page_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NavigateTo")
            {
                ShowPage(((StaticUserControlBaseViewModel)sender).NavigateTo);
            }
            else if (e.PropertyName == "MainTitle")
            {
                // Hands the page's new title, after a change of language, on to the window.
                OnPropertyChanged("MainTitle");
            }
        }

        /// <summary>
        /// Runs the scan on a worker thread; the scan button waits for its end.
        /// </summary>
        private async void Scan()
        {
            Scanning = true;
            await Task.Run(() => scanner.Scan());
            Scanning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
