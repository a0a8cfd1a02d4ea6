using System;
using System.Windows.Input;
using UpdaterApp.Helper;

namespace UpdaterApp.GUI.ViewModel
{
    /// <summary>
    /// A page's view model, shown by MainWindowViewModel in the main window.
    /// </summary>
    public abstract class StaticUserControlBaseViewModel : BaseViewModel
    {
        private Type navigateTo;
        private string mainTitle;
        private ICommand mainMenuCommand;

        /// <summary>
        /// The view model type of the page the program started on, where the main menu leads.
        /// </summary>
        public static Type FirstPage { get; set; }

        /// <summary>
        /// The title the main window shows above the page.
        /// </summary>
        public string MainTitle
        {
            get { return mainTitle; }
            protected set
            {
                mainTitle = value;
                OnPropertyChanged("MainTitle");
            }
        }

        /// <summary>
        /// Setting it makes MainWindowViewModel show the page of that view model type.
        /// </summary>
        public Type NavigateTo
        {
            get { return navigateTo; }
            set
            {
                navigateTo = value;
                OnPropertyChanged("NavigateTo");
            }
        }

        public ICommand MainMenuCommand
        {
            get
            {
                if (mainMenuCommand == null)
                {
                    mainMenuCommand = new RelayCommand(p => NavigateTo = FirstPage, p => CanGoToMainMenu);
                }
                return mainMenuCommand;
            }
        }

        protected virtual bool CanGoToMainMenu
        {
            get { return true; }
        }

        /// <summary>
        /// Reads the texts the view model holds again, in the current UI culture.
        /// </summary>
        public virtual void Translate()
        {
        }

        /// <summary>
        /// Called when the version label of the main window is double-clicked.
        /// </summary>
        public virtual void OnVersionDoubleClicked()
        {
        }
    }
}
