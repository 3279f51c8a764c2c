/*
 * A user control that shows or hides itself by switching its Visibility; a back-key press returns
 * the main page to its main state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.ComponentModel;

namespace IxbeTor.Controls.Overlays
{
    public partial class NoTagOverlay : UserControl
    {
        public NoTagOverlay()
        {
            InitializeComponent();
        }

        public void Show()
        {
            this.Visibility = Visibility.Visible;
        }

        public void Hide()
        {
            this.Visibility = Visibility.Collapsed;
        }

        public void OnBackKeyPress(CancelEventArgs e)
        {
            MainPage.Instance.State = MainPage.MainPageState.MainState;
            // Cancelling stops the default back navigation, so the key only changes the main page
            // state.
            e.Cancel = true;
        }
    }
}
