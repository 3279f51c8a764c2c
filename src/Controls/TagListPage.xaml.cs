/*
 * A phone page that lists the stored tags in three pivot lists, sorted by date, artist and title,
 * and keeps the open pivot in the shared sort setting. On navigating in, it goes straight back
 * when the main page is recording a tag. Otherwise it fills the lists and selects the saved pivot,
 * and builds an application bar only when a network is available. Selecting an item opens its
 * detail page, and context menus buy or delete a tag. Selections are cleared after use so the same
 * item can be chosen again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using IxbeTor.Resources.Languages;
using System.ComponentModel;

namespace IxbeTor.Controls
{
    public partial class TagListPage : PhoneApplicationPage
    {
        #region Local State
		/// <summary>
		/// Stays false until the first Loaded event, so selection changes raised while the page is
		/// being built do not navigate.
		/// </summary>
		private bool _Loaded = false;
        /// <summary>
        /// True between a context menu's Opened and Closed events; selection changes in that time
        /// are ignored, so opening a menu on an item does not also open its detail page.
        /// </summary>
        private bool _IsContextMenuOpen = false;
        #endregion Local State

		public TagListPage()
		{
            InitializeComponent();

            Loaded += TagListPage_Loaded;
        }

        #region Private Methods

        private void BuildApplicationBar()
        {
            this.ApplicationBar = new ApplicationBar();

            // The tag-now button is added only when HasCredit(500) is true; the two menu items are
            // always added.
            if (Model.AppState.Instance.HasCredit(500))
            {
                ApplicationBarIconButton tagNowButton = new ApplicationBarIconButton(new Uri("AppBarIcons/IconGarsario.png", UriKind.Relative));
                tagNowButton.Text = Resource1.ApplicationBarTagNowItem;
                tagNowButton.Click += TagNow_Click;
                this.ApplicationBar.Buttons.Add(tagNowButton);
            }

            ApplicationBarMenuItem contactSupportMenuItem = new ApplicationBarMenuItem(Resource1.ApplicationBarContactSupportItem);
            contactSupportMenuItem.Click += ContactSupport_Click;
            this.ApplicationBar.MenuItems.Add(contactSupportMenuItem);

            ApplicationBarMenuItem zunePassMenuItem = new ApplicationBarMenuItem("zune pass");
            zunePassMenuItem.Click += ZunePass_Click;
            this.ApplicationBar.MenuItems.Add(zunePassMenuItem);
        }

        /// <summary>
        /// Fills the three lists from AppState's tags: newest first, then by artist, then by title.
        /// </summary>
        private void FillListBoxes()
        {
            // Reverse puts the last stored tag first, which is the newest because AddTagCommand
            // appends. ToList gives each list its own snapshot, so changes to Tags show only after
            // this runs again.
            DateSortListBox.ItemsSource = Model.AppState.Instance.Tags.Reverse().ToList();
            // OrderBy is a stable sort, so tags with the same artist or title keep their stored
            // order.
            ArtistSortListBox.ItemsSource = Model.AppState.Instance.Tags.OrderBy(t => t.Artist).ToList();
            TitleSortListBox.ItemsSource = Model.AppState.Instance.Tags.OrderBy(t => t.Title).ToList();
        }

        #endregion Private Methods

        #region Event Handlers

        void TagListPage_Loaded(object sender, RoutedEventArgs e)
        {
            _Loaded = true;

			clearListBox();
			
            // Unsubscribes so this handler runs only once per page instance.
            Loaded -= TagListPage_Loaded;
        }

		protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The page stays collapsed until the redirect check below, so it becomes visible only
            // when it stays on screen.
            Visibility = Visibility.Collapsed;

            Command.SetHasEnteredTag.Execute();

            if (Model.AppState.Instance.IsNetworkAvailable)
            {
                BuildApplicationBar();
            }
            else
            {
                this.ApplicationBar = null;
            }

            base.OnNavigatedTo(e);

            // When the main page is recording a tag, this page goes back at once, without filling
            // the lists or restoring the pivot.
            if (MainPage.Instance != null && MainPage.Instance.State == MainPage.MainPageState.RecordTagState)
            {
                TransitioningContentControl.Instance.Transition = "SwingTransition";
                NavigationService.GoBack();
                return;
            }

            Visibility = Visibility.Visible;

            FillListBoxes();

            // Maps the saved sort to pivot index 0, 1 or 2; OnNavigatedFrom maps the index back
            // the same way.
            switch (Model.AppState.Instance.TagSort)
            {
                case Model.AppState.TagSortType.Date:
                    TagListPivot.SelectedIndex = 0;
                    break;
                case Model.AppState.TagSortType.Artist:
                    TagListPivot.SelectedIndex = 1;
                    break;
                case Model.AppState.TagSortType.Title:
                    TagListPivot.SelectedIndex = 2;
                    break;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Saves the open pivot as the sort type; any other index leaves the saved sort
            // unchanged.
            switch (TagListPivot.SelectedIndex)
            {
                case 0:
                    Command.SetTagSortCommand.Execute(Model.AppState.TagSortType.Date);
                    break;
                case 1:
                    Command.SetTagSortCommand.Execute(Model.AppState.TagSortType.Artist);
                    break;
                case 2:
                    Command.SetTagSortCommand.Execute(Model.AppState.TagSortType.Title);
                    break;
            }

            clearListBox();

            base.OnNavigatedFrom(e);
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            TransitioningContentControl.Instance.Transition = "SwingTransition";

            base.OnBackKeyPress(e);
        }

        void TagNow_Click(object sender, EventArgs e)
        {
            if (!Model.AppState.Instance.IsNetworkAvailable)
            {
                MessageBox.Show("Sorry, it is not possible to tag without a network connection.", "Garsario", MessageBoxButton.OK);
            }
            else
            {
                // When no main page instance exists yet, the static flag records the request in
                // place of the state change.
                if (MainPage.Instance != null)
                {
                    MainPage.Instance.State = MainPage.MainPageState.RecordTagState;
                }
                else
                {
                    MainPage.IsRecordingTag = true;
                }

                TransitioningContentControl.Instance.Transition = "SwingTransition";
                NavigationService.GoBack();
            }
        }

        void ZunePass_Click(object sender, EventArgs e)
        {
            Command.BuyZunePassCommand.Execute();
        }


        void ContactSupport_Click(object sender, EventArgs e)
        {
            Command.ContactSupportCommand.Execute();
        }

        void onListboxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Navigate to correct TagDetailPage
            ListBox currentList = sender as ListBox;
            // Returns on changes made before Loaded and on the null selection that the clearing
            // below causes.
            if (!_Loaded || currentList.SelectedItem == null)
                return;

            if (_IsContextMenuOpen)
                return;

            VO.TagVO selectedTag = currentList.SelectedItem as VO.TagVO;
            TransitioningContentControl.Instance.Transition = "DefaultTransition";
            NavigationService.Navigate(new Uri("/IxbeTor;component/Controls/TagDetailPage.xaml?tagId=" + selectedTag.Id, UriKind.RelativeOrAbsolute));
            // Clearing the selection raises this handler again with a null item, which the check
            // above ignores, and lets the same tag be picked again later.
            currentList.SelectedItem = null;
        }

        void MarketplaceContextMenuItem_Clicked(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            VO.TagVO tagVO = menuItem.DataContext as VO.TagVO;

            Command.BuyTagCommand.Execute(tagVO);
        }


        void DeleteContextMenuItem_Clicked(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            VO.TagVO tagVO = menuItem.DataContext as VO.TagVO;

            MessageBoxResult response = MessageBox.Show(String.Format("\"{0}\" {1}", tagVO.Title, " will be deleted from your phone."), "Delete Tag?", MessageBoxButton.OKCancel);
            if (response == MessageBoxResult.OK)
            {
                // The lists hold snapshots, so they are refilled after the delete for the removed
                // tag to disappear.
                clearListBox();
                Command.DeleteTagCommand.Execute(tagVO);
                FillListBoxes();
            }
        }

        void clearListBox()
        {
            DateSortListBox.SelectedItem = null;
            ArtistSortListBox.SelectedItem = null;
            TitleSortListBox.SelectedItem = null;
        }

        void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            _IsContextMenuOpen = true;
        }

        void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Clears any selection made while the menu was open before selection changes can
            // navigate again.
            clearListBox();
            _IsContextMenuOpen = false;
        }

        #endregion Event Handlers
    }
}
