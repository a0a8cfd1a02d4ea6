using System.Globalization;
using System.Threading;
using System.Windows.Input;
using UpdaterApp.Helper;

namespace UpdaterApp.GUI.ViewModel.Pages {
    public class LanguagePageViewModel : StaticUserControlBaseViewModel {
        private CultureInfo selectedLanguage;
        private ICommand nextAction;

        public LanguagePageViewModel() {
            Translate();
        }

        /// <summary>
        /// Sets the UI culture of this thread and of every thread started later: the Strings
        /// classes and the logger read it, and the logger also logs from the update's worker.
        /// </summary>
        public CultureInfo SelectedLanguage {
            get { return selectedLanguage; }
            set {
                selectedLanguage = value;
                Thread.CurrentThread.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
                Translate();
                OnPropertyChanged("SelectedLanguage");
            }
        }

        public ICommand NextAction {
            get {
                if (nextAction == null) {
                    nextAction = new RelayCommand(
                    p => NavigateTo = typeof(ProceduresPageViewModel)
                    );
                }

                return nextAction;
            }
        }

        public override void Translate() {
            MainTitle = UpdaterFacade.Resource.Strings.GUI_LanguageTitle;
        }
    }
}
