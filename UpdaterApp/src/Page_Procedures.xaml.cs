/*
 * Fills the page's labels, headers and checkboxes from the Strings resources, opens a procedure's
 * additional installer info when its hyperlink is clicked, and manages an autocomplete filter box.
 * Each render resizes the filter box and its popup relative to the page, and moves the filter
 * label's right margin so it clears the box. The filter text is pulled from its bound source into
 * the editor when the box loads. It is pushed back to the source only when Return is pressed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using UpdaterFacade;
using UpdaterFacade.Resource;
using WpfControls;
using WpfControls.Editors;

namespace UpdaterApp
{
    /// <summary>
    ///     Interaction logic for Page_Procedures.xaml
    /// </summary>
    public partial class Page_Procedures
    {
        public Page_Procedures()
        {
            InitializeComponent();
            // SetupUI must run after InitializeComponent, which creates the named elements it
            // writes to.
            SetupUI();
        }

        /// <summary>
        ///     Sets up most of the text from the Strings
        /// </summary>
        void SetupUI()
        {
            GUI_NextButton.Content = Strings.GUI_NextButton;

            //TEXT
            //LEFT
            GUI_ProcedureLabel.Text = Strings.GUI_ProcedureLabel;
            //RIGHT
            GUI_MainMenuButton.Content = Strings.GUI_MenuButton;
            GUI_EngineeringButton.Content = Strings.ENG_EngineeringModeButton;
            //Procedures Headers
            GUI_IDHeader.Header = Strings.GUI_ProceduresIDHeader;
            GUI_UpdateProcedureHeader.Header = Strings.GUI_ProceduresUpdateHeader;
            GUI_ModelsHeader.Header = Strings.GUI_ProceduresModelsHeader;
            GUI_ReferencesHeader.Header = Strings.GUI_ProceduresReferencesHeader;
            GUI_DetailsHeader.Header = Strings.GUI_ProceduresDetailsHeader;
            //Backup Checkbox
            BackupCB.Content = Strings.GUI_FactorySettings;
            ForceProcedureCB.Content = Strings.ENG_ForceProcedure;
            GUI_FilterLabel.Content = Strings.GUI_FilterLabel;
        }

        void HyperlinkMoreDetails_Click(object sender, RoutedEventArgs e)
        {
            var proc = (sender as Hyperlink).DataContext as UpdaterFacade.Model.UpdateProcedure;

            // The lookup and process start run on a background task so the UI thread is not held;
            // ErrorDialog shows the system error dialog if the target cannot be opened.
            var task = new System.Threading.Tasks.Task(() =>
            {
                using (var process = new Process
                {
                    StartInfo =
                    {
                        FileName = GlobalObjects.dbReader.GetAdditionalInstallerInfo(proc.ProcedureIndex),
                        ErrorDialog = true
                    }
                })
                    process.Start();
            });
            task.Start();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Example: an 800-high, 1000-wide page gives a popup MaxHeight of 600 and a box width
            // of 200.
            UserInput.Popup.MaxHeight = ActualHeight /4*3;
            UserInput.Width = ActualWidth / 5;
            var m = GUI_FilterLabel.Margin;
            // Margin is the box width capped at MaxWidth, plus 15; width 200 with MaxWidth 150
            // gives 165.
            m.Right = (UserInput.Width > UserInput.MaxWidth ? UserInput.MaxWidth : UserInput.Width) + 15;
            GUI_FilterLabel.Margin = m;
            // Removing before adding keeps a single subscription despite repeated renders.
            UserInput.Loaded -= UserInput_Ready;
            UserInput.Loaded += UserInput_Ready;
            return;
        }

        void UserInput_Ready(object sender, RoutedEventArgs e)
        {
            // UpdateTarget pulls the source value into Filter before it is copied into the editor.
            UserInput.GetBindingExpression(AutoCompleteTextBox.FilterProperty).UpdateTarget();
            UserInput.IsUpdatingText = true;
            UserInput.Editor.Text = UserInput.Filter;
            UserInput.IsUpdatingText = false;
        }

        void UserInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Typed text becomes Filter only on Return, and UpdateSource then pushes it to the
                // bound source.
                UserInput.Filter = UserInput.Editor.Text;
                UserInput.GetBindingExpression(AutoCompleteTextBox.FilterProperty).UpdateSource();
                return;
            }
        }
    }
}
