using System.Windows.Controls;

namespace UpdaterApp
{
    /// <summary>
    /// The update page: the log, the progress, the result and the way back to the main menu.
    /// </summary>
    public partial class Page_Update : UserControl
    {
        public Page_Update()
        {
            InitializeComponent();
        }
    }
}
