/*
 * Offers English and German in a combo box, each shown by its own native name, and fills the Next
 * button and prompt from the resource strings, doing that again whenever the selection changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using UpdaterFacade;
using System.Globalization;
using Resource = UpdaterFacade.Resource;

namespace UpdaterApp
{
    /// <summary>
    /// Interaction logic for Page_Language.xaml
    /// </summary>
    public partial class Page_Language : UserControl
    {
               
        public Page_Language()
        {
            this.InitializeComponent();
            // "en" and "de" are neutral cultures, and with DisplayMemberPath set to NativeName
            // they appear as English and Deutsch.
            fillLanguageBox(new List<CultureInfo> { new CultureInfo("en"), new CultureInfo("de") });

            Translate();
        }

        private void fillLanguageBox(List<CultureInfo> cultures)
        {
            this.CB_Language.ItemsSource = cultures;
            this.CB_Language.DisplayMemberPath = "NativeName";
        }

        private void Translate()
        {
            GUI_NextButton.Content = Resource.Strings.GUI_NextButton;
            GUI_SelectLanguageLabel.Text = Resource.Strings.GUI_SelectLanguageLabel;
        }

        private void CB_Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Translate();
        }
    }

}
