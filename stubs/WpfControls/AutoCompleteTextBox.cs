// Stands in for the third-party WpfControls.Editors.AutoCompleteTextBox, which the package registry
// does not serve: only the members Page_Procedures uses, with no suggestions in the popup.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WpfControls.Editors
{
    /// <summary>
    /// A text box with a popup below it. Filter is what the page filters by; the page copies the
    /// editor's text into it.
    /// </summary>
    public class AutoCompleteTextBox : ContentControl
    {
        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.Register("Filter", typeof(string), typeof(AutoCompleteTextBox));

        public AutoCompleteTextBox()
        {
            Editor = new TextBox();
            Popup = new Popup { PlacementTarget = Editor };
            var grid = new Grid();
            grid.Children.Add(Editor);
            grid.Children.Add(Popup);
            Content = grid;
        }

        public TextBox Editor { get; private set; }

        public Popup Popup { get; private set; }

        public string Filter
        {
            get { return (string)GetValue(FilterProperty); }
            set { SetValue(FilterProperty, value); }
        }

        /// <summary>
        /// The page sets it while it writes the editor's text itself. The stand-in offers no
        /// suggestions to hold back, so it only keeps the flag.
        /// </summary>
        public bool IsUpdatingText { get; set; }
    }
}
