/*
 * Code-behind for the page that shows one tag. On arrival it looks up the tag named in the query
 * string and makes that tag both AppState's current tag and the page's binding source. The buy
 * button hands this bound tag to BuyTagCommand. Picking an add-on records it as the current add-on
 * and opens its Url in the browser. The back key sets the shared transition before the base
 * handling runs.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using IxbeTor.Command;
using IxbeTor.Model;
using IxbeTor.VO;

namespace IxbeTor.Controls
{
    public partial class TagDetailPage : PhoneApplicationPage
    {
        public TagDetailPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The tagId query names the tag shown; it becomes the current tag and the page's data
        /// context.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            string tagId;
            // Without a tagId the page keeps its previous DataContext and current tag.
            if (NavigationContext.QueryString.TryGetValue("tagId", out tagId))
            {
                // A non-numeric tagId makes Convert.ToInt32 throw here.
                TagVO tagVO = AppState.Instance.GetTagById(Convert.ToInt32(tagId));
                AppState.Instance.CurrentTag = tagVO;
                DataContext = tagVO;
            }
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            TransitioningContentControl.Instance.Transition = "SwingTransition";

            base.OnBackKeyPress(e);
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            BuyTagCommand.Execute(DataContext as TagVO);
        }

        private void AddOnsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            AddOnVO addOn = listBox.SelectedItem as AddOnVO;
            // The reset below re-enters this handler with null, which is ignored.
            if (addOn == null)
                return;

            SetCurrentAddOn.Execute(addOn);

            WebBrowserTask webBrowserTask = new WebBrowserTask();
            webBrowserTask.URL = addOn.Url;
            webBrowserTask.Show();

            // Clearing the selection lets the user pick the same add-on again.
            listBox.SelectedItem = null;
        }
    }
}
