/*
 * Shows the application's file version, the scan button label, the database version and a title,
 * and keeps a state machine reference and a view model as its data context. The constructor fills
 * the labels through Translate right after the XAML elements are built. A double click on the
 * version label is passed to the page view model that the main window view model currently holds.
 */
using UpdaterFacade;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System;
using System.Reflection;
using UpdaterApp.Helper;
using System.Text.RegularExpressions;
using System.Diagnostics;
using UpdaterApp.GUI.ViewModel;
using UpdaterApp.GUI.ViewModel.Windows;

namespace UpdaterApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : UserControl
    {
        private CStateMachine SM;

        // Constructor
        public MainWindow()
        {
            this.InitializeComponent();

            // Runs after InitializeComponent because it writes to named elements that exist only
            // once the XAML has loaded, so GlobalObjects.dbReader has to be set before this
            // control is created.
            Translate();
        }


        public void Translate()
        {
            // Reads the Win32 file version resource of the executing assembly's file on disk, so
            // the label shows FileVersion, which can differ from the assembly version.
            System.Diagnostics.FileVersionInfo fileCurVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            this.GUI_VersionString.Content = (UpdaterFacade.Resource.Strings.GUI_ApplicationVersion + fileCurVersion.FileVersion);
            ScanButton.Content = UpdaterFacade.Resource.Strings.GUI_ScanButton;

            GUI_DatabaseVersion.Text = GlobalObjects.dbReader.GetVersion();
        }


        public void SetStateMachine(CStateMachine _SM)
        {
            this.SM = _SM;
        }

        public void SetDataContext(BaseViewModel baseVM)
        {
            this.DataContext = baseVM;
           
        }

        public BaseViewModel GetDataContext()
        {
           // A null data context comes back as null, and any object that is not a BaseViewModel
           // makes the cast throw InvalidCastException.
           return (BaseViewModel)this.DataContext;
        }

        public void SetCurrentUpdateProcedure(string sProcedure)
        {
            string sNoNewlines = Regex.Replace(sProcedure, @"[\r\n]", " ");
        }

        public void SetCurrentTitle(string sTitle)
        {
            GUI_Title.Text = sTitle;
        }

        public void UpdateGUI(UserControl _P)
        {
        }

        private void NoNavFrame_Navigated(object sender, NavigationEventArgs e)
        {

        }

        private void RemoveRoutedEventHandlers(UIElement element, RoutedEvent routedEvent)
        {   // Get the EventHandlersStore instance which holds event handlers for the specified element.
            // The EventHandlersStore class is declared as internal.
            var eventHandlersStoreProperty = typeof(UIElement).GetProperty(
                "EventHandlersStore", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            object eventHandlersStore = eventHandlersStoreProperty.GetValue(element, null);

            // If there are no event handlers present, EventHandlersStore may be null.
            if (eventHandlersStore == null) return;

            // Invoke the GetRoutedEventHandlers method on the EventHandlersStore instance
            // for getting an array of the subscribed event handlers.
            var getRoutedEventHandlers = eventHandlersStore.GetType().GetMethod(
                "GetRoutedEventHandlers", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            var routedEventHandlers = (RoutedEventHandlerInfo[])getRoutedEventHandlers.Invoke(eventHandlersStore, new object[] { routedEvent });

            // Iteratively remove all routed event handlers from the element.
            foreach (var routedEventHandler in routedEventHandlers) element.RemoveHandler(routedEvent, routedEventHandler.Handler);
        }

        /// <summary>
        /// Casts the data context to MainWindowViewModel, so this throws unless SetDataContext was
        /// given that type, and CurrentPageViewModel must be non-null when the label is
        /// double-clicked.
        /// </summary>
        private void GUI_VersionString_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((MainWindowViewModel)this.DataContext).CurrentPageViewModel.OnVersionDoubleClicked();
        }
    }
}
