/*
 * Overlay that shows or hides itself by switching Visibility between Visible and Collapsed.
 * Accepting records agreement through AgreeToEulaCommand and then asks MainPage to run its
 * configuration check. The view button opens a fixed terms page in a web browser task.
 */
using System.Windows;
using Microsoft.Phone.Tasks;

using System.ComponentModel;
using System.Windows.Controls;
using IxbeTor.Command;

namespace IxbeTor.Controls.Overlays {
    public partial class EulaScreenOverlay : UserControl {

		public EulaScreenOverlay() {
            InitializeComponent();
        }

        public void Show() {
            Visibility = Visibility.Visible;
        }

        public void Hide() {
            Visibility = Visibility.Collapsed;
        }

		public void OnBackKeyPress(CancelEventArgs e) {
        }

        private void EulaAcceptButton_Click(object sender, RoutedEventArgs e) {
            AgreeToEulaCommand.Execute();
            MainPage.Instance.CheckAndDoConfig();
        }

        private void EulaViewButton_Click(object sender, RoutedEventArgs e) {
            WebBrowserTask eulaViewTask = new WebBrowserTask();
            eulaViewTask.URL = "http://www.terms-of-use.example/music/web/s/win/tc";
			eulaViewTask.Show();
        }

    }

}
