using System;
using System.IO;
using System.Windows;
using DataProtocol;
using UpdaterApp.GUI.Model;
using UpdaterApp.GUI.ViewModel;
using UpdaterApp.GUI.ViewModel.Pages;
using UpdaterApp.GUI.ViewModel.Windows;
using UpdaterApp.Helper;
using UpdaterFacade;

namespace UpdaterApp
{
    /// <summary>
    /// Starts the program: the database, the arguments, the state machine and the main window,
    /// on the engineering page when the first argument is "engineering", else on the language page.
    /// </summary>
    public partial class App : Application
    {
        private CStateMachine stateMachine;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            GlobalObjects.LoadDatabase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "Database.xml"));
            var argsParser = new ArgsParser(e.Args);
            stateMachine = new CStateMachine(new CLogger());
            var scanner = new SoftwareIDDeterminator(GlobalObjects.comObjectSelector.getComSelector(), stateMachine.Logger);
            var viewModel = new MainWindowViewModel(stateMachine, scanner, argsParser);

            var mainWindow = new MainWindow();
            mainWindow.SetStateMachine(stateMachine);
            mainWindow.SetDataContext(viewModel);
            viewModel.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "CurrentPageViewModel" || args.PropertyName == "MainTitle")
                {
                    // Refreshes the labels in case the language page changed the culture.
                    mainWindow.Translate();
                    mainWindow.SetCurrentTitle(viewModel.CurrentPageViewModel.MainTitle);
                }
            };

            StaticUserControlBaseViewModel.FirstPage = argsParser.engineering ? typeof(CustomPageViewModel) : typeof(LanguagePageViewModel);
            viewModel.ShowPage(StaticUserControlBaseViewModel.FirstPage);
            new Window { Content = mainWindow }.Show();
        }

        /// <summary>
        /// Closes the logger, which stops its delivery thread.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            stateMachine.Logger.close();
            base.OnExit(e);
        }
    }
}
