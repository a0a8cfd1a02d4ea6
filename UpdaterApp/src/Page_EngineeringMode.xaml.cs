/*
 * Lets an engineer pick the software update file and the EEPROM, flash and verify map files
 * through browse buttons, and fills all labels from the localized resource strings. For the EEPROM
 * and flash files the mode combo box decides the dialog: the read mode asks where to save an Excel
 * workbook, and any other mode asks for an existing file. Each path box clears its error text on
 * every edit and pushes the new text straight to its binding source. Both dialog helpers go
 * through GetFile, which keeps the current path when the user cancels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using UpdaterFacade;
using UpdaterApp.GUI.ViewModel;
using UpdaterApp.GUI.ViewModel.Pages;

namespace UpdaterApp
{
    /// <summary>
    /// Interaction logic for Page_EngineeringMode.xaml
    /// </summary>
    public partial class Page_EngineeringMode : UserControl
    {
        public Page_EngineeringMode()
        {
            InitializeComponent();
            // The Next button starts disabled, and none of the handlers in this class enable it
            // again.
            GUI_NextButton.IsEnabled = false;
            Translate();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
        }

        /// <summary>
        /// The update file is always chosen with an open dialog, whatever mode is selected.
        /// </summary>
        private void ENG_SelectUpdateFileButton_Click(object sender, RoutedEventArgs e)
        {
            ENG_UpdateFileBox.Text = GetFileForOpen(ENG_UpdateFileBox.Text);    
        }

        private void ENG_SelectEepromFileButton_Click(object sender, RoutedEventArgs e)
        {
           // The combo box index is zero-based and is compared with the enum after adding one, so
           // the item at index n matches the Operation value n + 1; with nothing selected the
           // index is -1 and the sum is 0.
           if (CB_EepromMode.SelectedIndex + 1 == (int)Operation.UD_Read)
                ENG_EepromFileBox.Text = GetFileForSave(ENG_EepromFileBox.Text);
            else
                ENG_EepromFileBox.Text = GetFileForOpen(ENG_EepromFileBox.Text);
        }

        private void ENG_SelectFlashFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (CB_FlashMode.SelectedIndex + 1 == (int)Operation.UD_Read)
                ENG_FlashFileBox.Text = GetFileForSave(ENG_FlashFileBox.Text);
            else
                ENG_FlashFileBox.Text = GetFileForOpen(ENG_FlashFileBox.Text);
        }
        /// <summary>
        /// Verify map files are always picked with an open dialog, independent of either mode box.
        /// </summary>
        private void ENG_SelectVerifyFileButton_Click(object sender, RoutedEventArgs e)
        {
            ENG_VerifyFile.Text = GetFileForOpen(ENG_VerifyFile.Text);
        }
        private void ENG_SelectVerifyFlashFileButton_Click(object sender, RoutedEventArgs e)
        {
            ENG_VerifyFlashFile.Text = GetFileForOpen(ENG_VerifyFlashFile.Text);
        }
        /// <summary>
        /// Clearing the error text on every edit or dialog result hides the not-found message set
        /// by Translate; UpdateSource then writes the text to the source at once, which needs the
        /// box's Text property to be bound, since GetBindingExpression gives null otherwise.
        /// </summary>
        private void ENG_UpdateFileBox_Changed(object Sender,TextChangedEventArgs e)
        {
            ENG_SWFileErrorText.Text = "";
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
        private void ENG_EepromFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_EepromFileErrorText.Text = "";
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
        private void ENG_FlashFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_FlashFileErrorText.Text = "";
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
        private void ENG_VerifyFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_VerifyFileErrorText.Text = "";
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
        private void ENG_VerifyFlashFileBox_Changed(object Sender, TextChangedEventArgs e)
        {
            ENG_VerifyFlashFileErrorText.Text = "";
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
        /// <summary>
        /// Shared handler for any bound box whose edits should clear the common ErrorMessage text,
        /// with the same binding requirement as the path boxes.
        /// </summary>
        private void FileNameChanged(object Sender, TextChangedEventArgs e)
        {
            ErrorMessage.Text ="";
            ((TextBox)Sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
        private string GetFileForOpen(string current)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            return GetFile(dialog, current);
        }
        private string GetFileForSave(string current)
        {
            var dialog = new SaveFileDialog();
            // Only the save dialog is filtered, to .xlsx workbooks; the open dialog has no filter
            // and lists all files.
            dialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
            return GetFile(dialog, current);
        }
        private string GetFile(FileDialog dialog, string current)
        {
            // RestoreDirectory puts the process's current directory back after the dialog closes,
            // so browsing leaves relative paths resolving as before.
            dialog.RestoreDirectory = true;
            // ShowDialog returns bool?. Cancel gives false and keeps the path the box already held.
            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }
            else
                return current;
        }
        /// <summary>
        /// Called once from the constructor and only copies resource strings into controls, so
        /// calling it again would also reset every error text to not-found.
        /// </summary>
        private void Translate()
        {
            ENG_UpdateFileText.Text = UpdaterFacade.Resource.Strings.ENG_UpdateFileText;
            ENG_EepromModeText.Text = UpdaterFacade.Resource.Strings.ENG_EepromModeText;
            ENG_FlashModeText.Text = UpdaterFacade.Resource.Strings.ENG_FlashModeText;
            ENG_EepromFileText.Text = UpdaterFacade.Resource.Strings.ENG_EepromFileText;
            ENG_EepromVerifyMap.Text = UpdaterFacade.Resource.Strings.ENG_EepromVerifyMap;
            ENG_FlashFileText.Text = UpdaterFacade.Resource.Strings.ENG_FLASHFileText;
            ENG_FlashVerifyMap.Text = UpdaterFacade.Resource.Strings.ENG_FLASHVerifyMap;

            ENG_SelectUpdateFileButton.Content = UpdaterFacade.Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectEepromFileButton.Content = UpdaterFacade.Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectVerifyFileButton.Content = UpdaterFacade.Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectFlashFileButton.Content = UpdaterFacade.Resource.Strings.ENG_BrowseFileButton;
            ENG_SelectVerifyFlashFileButton.Content = UpdaterFacade.Resource.Strings.ENG_BrowseFileButton;

            // Every error text starts with the not-found message and stays visible until its box
            // is first edited, because only the change handlers clear it.
            ENG_SWFileErrorText.Text = UpdaterFacade.Resource.Strings.ENG_FileNotFound;
            ENG_EepromFileErrorText.Text = UpdaterFacade.Resource.Strings.ENG_FileNotFound;
            ENG_VerifyFileErrorText.Text = UpdaterFacade.Resource.Strings.ENG_FileNotFound;
            ENG_FlashFileErrorText.Text = UpdaterFacade.Resource.Strings.ENG_FileNotFound;
            ENG_VerifyFlashFileErrorText.Text = UpdaterFacade.Resource.Strings.ENG_FileNotFound;

            ENG_cpu_type.Text = UpdaterFacade.Resource.Strings.ENG_cpu_type;
            ENG_Software.Text = UpdaterFacade.Resource.Strings.ENG_Software;
            ENG_Eeprom.Text = UpdaterFacade.Resource.Strings.ENG_Eeprom;
            ENG_Flash.Text = UpdaterFacade.Resource.Strings.ENG_FLASH;

            ENG_EEP_Protocol.Text = UpdaterFacade.Resource.Strings.ENG_EEP_Protocol;

            ENG_flash_bank.Text = UpdaterFacade.Resource.Strings.ENG_FLASH_Bank;
            ENG_flash_cpu_type.Text = UpdaterFacade.Resource.Strings.ENG_FLASHCPU_type;

            GUI_EepromInitcb.Content = UpdaterFacade.Resource.Strings.ENG_EEPROM_Init;
            GUI_NextButton.Content = UpdaterFacade.Resource.Strings.GUI_NextButton;
            GUI_MainMenuButton.Content = UpdaterFacade.Resource.Strings.GUI_MenuButton;
            GUI_DisableFallThroughcb.Content = UpdaterFacade.Resource.Strings.GUI_DisableFallThroughCbText;
            PGGSoftware.Content = UpdaterFacade.Resource.Strings.GUI_PGG;

            FileNameTitle.Text = UpdaterFacade.Resource.Strings.GUI_InputFileName;
            GUI_ExportButton.Content = UpdaterFacade.Resource.Strings.GUI_ExportButton;
            ConfirmButton.Content = UpdaterFacade.Resource.Strings.GUI_ConfirmText;
            CancelButton.Content = UpdaterFacade.Resource.Strings.GUI_CancelButton;

            
        }
    }

}
