/*
 * A phone page run as a small state machine: assigning State hides whatever the old state showed
 * (a popup, the main layout, or the application bar) and then shows what the new one needs.
 * OnNavigatedTo picks the state from the query string, the static IsRecordingTag flag and the
 * AppState flags, and on first load starts a chain that runs ConfigHelper, then UserDetailsHelper,
 * then marks the app as set up. Each helper event is subscribed just before its run and
 * unsubscribed inside its handler. Two dependency properties bound to the DataContext switch the
 * online, offline and error panels and leave the EULA state, while a 500-credit check picks
 * between the tag panel and the upgrade panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using IxbeTor.Command;
using IxbeTor.Controls.Overlays;
using IxbeTor.Helpers;
using IxbeTor.Model;
using IxbeTor.Resources.Languages;
using IxbeTor.VO;

namespace IxbeTor.Controls
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// FirstLoadState has no case in either switch of the State setter, so entering or leaving
        /// it shows and hides nothing.
        /// </summary>
        public enum MainPageState
        {
            FirstLoadState,
            SplashScreenState,
            EulaState,
            MainState,
            RecordTagState,
            NoTagState
        }

        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed page.
        /// </summary>
        public static MainPage Instance = null;
        /// <summary>
        /// Consumed by OnNavigatedTo: while it is true, the next navigation to this page enters
        /// RecordTagState once and then clears it.
        /// </summary>
        public static bool IsRecordingTag = false;
        /// <summary>
        /// Becomes true on the first Loaded event; ListBox_SelectionChanged ignores selections made
        /// before then.
        /// </summary>
        private bool _Loaded = false;
        /// <summary>
        /// Starts at FirstLoadState, the enum's first (zero) member.
        /// </summary>
        private MainPageState state;

        /// <summary>
        /// The change callback runs only when the effective value changes, so a value that stays at
        /// the default false never triggers it; the constructor calls UpdateIsNetworkAvailable
        /// itself for that reason.
        /// </summary>
        public static readonly DependencyProperty IsNetworkAvailableProperty = DependencyProperty.Register("IsNetworkAvailable", typeof(bool), typeof(MainPage), new PropertyMetadata(false, IsNetworkAvailablePropertyChanged));

        public bool IsNetworkAvailable
        {
          get { return (bool)GetValue(IsNetworkAvailableProperty); }
          set { SetValue(IsNetworkAvailableProperty, value); }
        }

        static void IsNetworkAvailablePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as MainPage).UpdateIsNetworkAvailable();
        }

        /// <summary>
        /// ErrorGrid is collapsed in both branches, so any change in network state also clears a
        /// startup config error panel.
        /// </summary>
        private void UpdateIsNetworkAvailable()
        {
            if (IsNetworkAvailable)
            {
                OfflineGrid.Visibility = Visibility.Collapsed;
                ErrorGrid.Visibility = Visibility.Collapsed;
                OnlineGrid.Visibility = Visibility.Visible;
            }
            else
            {
                OfflineGrid.Visibility = Visibility.Visible;
                ErrorGrid.Visibility = Visibility.Collapsed;
                OnlineGrid.Visibility = Visibility.Collapsed;
            }

            // add a "fix" so the upgrade popup shows over the offline panel
            MainPanorama.Items.Add(new PanoramaItem() { Name = "PanoBugFixItem" });
            MainPanorama.UpdateLayout();
            MainPanorama.Items.RemoveAt(2);
        }

        public static readonly DependencyProperty IsEulaAgreedProperty = DependencyProperty.Register("IsEulaAgreed", typeof(bool), typeof(MainPage), new PropertyMetadata(false, IsEulaAgreedPropertyChanged));

        public bool IsEulaAgreed
        {
          get { return (bool)GetValue(IsEulaAgreedProperty); }
          set { SetValue(IsEulaAgreedProperty, value); }
        }

        static void IsEulaAgreedPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as MainPage).UpdateIsEulaAgreed();
        }

        /// <summary>
        /// Any change of the bound value while the EULA popup is showing moves to MainState; in
        /// every other state the change is ignored.
        /// </summary>
        private void UpdateIsEulaAgreed()
        {
            if(State == MainPageState.EulaState)
            {
                State = MainPageState.MainState;
            }
        }

        /// <summary>
        /// Set to true by OnConfigComplete when config fails on an app that is already set up;
        /// CheckHasStartupConfigError reads it.
        /// </summary>
        public bool HasStartupConfigError { get; set; }

        /// <summary>
        /// Teardown for the old state always runs before setup for the new one, so assigning the
        /// current state again hides and reshows its popup. NoTagState owns the application bar: it
        /// is built on entry and set to null on exit.
        /// </summary>
        public MainPageState State
        {
            get { return state; }
            set
            {
                MainPageState previousState = state;
                switch (previousState)
                {
                    case MainPageState.EulaState:
                        EulaScreenPopup.Hide();
                        break;
                    case MainPageState.MainState:
                        MainLayout.Visibility = Visibility.Collapsed;
                        break;
                    case MainPageState.RecordTagState:
                        RecordTagPopup.Hide();
                        break;
                    case MainPageState.SplashScreenState:
                        SplashScreenPopup.Hide();
                        break;
                    case MainPageState.NoTagState:
                        NoTagPopup.Hide();
                        ApplicationBar = null;
                        break;
                }
                state = value;
                switch (state)
                {
                    case MainPageState.EulaState:
                        EulaScreenPopup.Show();
                        break;
                    case MainPageState.MainState:
                        MainLayout.Visibility = Visibility.Visible;
                        break;
                    case MainPageState.RecordTagState:
                        RecordTagPopup.Show();
                        break;
                    case MainPageState.SplashScreenState:
                        SplashScreenPopup.Show();
                        break;
                    case MainPageState.NoTagState:
                        NoTagPopup.Show();
                        BuildApplicationBar();
                        break;
                }
            }
        }

        /// <summary>
        /// InitializeComponent must run first because every later step touches named elements. The
        /// network value is copied from AppState and applied by hand before the bindings replace
        /// that local value with the DataContext source. Assigning FirstLoadState here changes
        /// nothing visible, since the backing field already holds that value and neither switch
        /// handles it.
        /// </summary>
        public MainPage()
        {
            Instance = this;
            InitializeComponent();
            IsNetworkAvailable = AppState.Instance.IsNetworkAvailable;
            UpdateIsNetworkAvailable();
            this.SetBinding(MainPage.IsNetworkAvailableProperty, new Binding("IsNetworkAvailable"));
            this.SetBinding(MainPage.IsEulaAgreedProperty, new Binding("IsEulaAgreed"));
            this.HasStartupConfigError = false;

            this.State = MainPageState.FirstLoadState; 

            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        /// <summary>
        /// Both branches set the same header. An error also pulls the page out of RecordTagState so
        /// that no recording popup stays open over the error panel.
        /// </summary>
        private void CheckHasStartupConfigError()
        {
            if (this.HasStartupConfigError)
            {
                this.OnlineGrid.Visibility = Visibility.Collapsed;
                this.ErrorGrid.Visibility = Visibility.Visible;

                this.HomePanoramaItem.Header = Resource1.MainScreenPanoTitle;
                if (this.State == MainPageState.RecordTagState)
                {
                    this.State = MainPageState.MainState;
                }
            }
            else
            {
                this.OnlineGrid.Visibility = Visibility.Visible;
                this.ErrorGrid.Visibility = Visibility.Collapsed;
                
                this.HomePanoramaItem.Header = Resource1.MainScreenPanoTitle;
            }
        }

        /// <summary>
        /// With at least 500 credit the tag panel shows; otherwise the upgrade panel and upgrade
        /// header show, and an open recording popup is closed by moving to MainState.
        /// </summary>
        private void CheckCanTag()
        {
            if (AppState.Instance.HasCredit(500))
            {
                UpgradeGrid.Visibility = Visibility.Collapsed;
                TagGrid.Visibility = Visibility.Visible;
                HomePanoramaItem.Header = Resource1.MainScreenPanoTitle;
            }
            else
            {
                UpgradeGrid.Visibility = Visibility.Visible;
                TagGrid.Visibility = Visibility.Collapsed;
                HomePanoramaItem.Header = Resource1.MainScreenPanoTitleUpgrade;
                if (this.State == MainPageState.RecordTagState)
                {
                    this.State = MainPageState.MainState;
                }
            }
        }

        /// <summary>
        /// Called only from the State setter on entering NoTagState, so each entry builds a fresh
        /// bar with one icon button and three menu items, all wired to the App Bar handlers below.
        /// </summary>
        private void BuildApplicationBar()
        {
            ApplicationBar = new ApplicationBar();

            var tagNowBI = new ApplicationBarIconButton(new Uri("AppBarIcons/IconGarsario.png", UriKind.Relative));
            tagNowBI.Text = Resource1.ApplicationBarTagNowItem;
            tagNowBI.Click += new EventHandler(TagNow_Click);
            ApplicationBar.Buttons.Add(tagNowBI);

            var myTagsMI = new ApplicationBarMenuItem(Resource1.ApplicationBarMyTagsItem);
            myTagsMI.Click += new EventHandler(MyTags_Click);
            ApplicationBar.MenuItems.Add(myTagsMI);

            var contactSupportMI = new ApplicationBarMenuItem(Resource1.ApplicationBarContactSupportItem);
            contactSupportMI.Click += new EventHandler(ContactSupport_Click);
            ApplicationBar.MenuItems.Add(contactSupportMI);

            var zunePassMI = new ApplicationBarMenuItem("zune pass");
            zunePassMI.Click += new EventHandler(ZunePass_Click);
            ApplicationBar.MenuItems.Add(zunePassMI);
        }

        /// <summary>
        /// Unsubscribing makes this run once per page instance, even if the page is loaded again
        /// later.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= MainPage_Loaded;
            _Loaded = true;
            AdjustListBoxSize();
        }


        /// <summary>
        /// In popup states the key is handed to that popup, which receives the same event args and
        /// so can cancel it; FirstLoadState and MainState fall back to the default page back
        /// navigation.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            switch (State)
            {
                case MainPageState.EulaState:
                    EulaScreenPopup.OnBackKeyPress(e);
                    break;
                case MainPageState.FirstLoadState:
                    base.OnBackKeyPress(e);
                    break;
                case MainPageState.MainState:
                    base.OnBackKeyPress(e);
                    break;
                case MainPageState.RecordTagState:
                    RecordTagPopup.OnBackKeyPress(e);
                    break;
                case MainPageState.SplashScreenState:
                    SplashScreenPopup.OnBackKeyPress(e);
                    break;
                case MainPageState.NoTagState:
                    NoTagPopup.OnBackKeyPress(e);
                    break;
            }
        }

        /// <summary>
        /// The splash popup is shown before any work starts. Config or user details run only when
        /// the network is available or the app has never been set up. When config is needed, the
        /// chain continues in OnConfigComplete; otherwise user details run straight away, with
        /// false when the app is not set up, and with true when it is set up but has less than 500
        /// credit.
        /// </summary>
        public void CheckAndDoConfig()
        {
            State = MainPageState.SplashScreenState;
            bool runConfig = ConfigHelper.Instance.CheckNeedConfig();

            if (IsNetworkAvailable || !AppState.Instance.HasSetUpApp)
            {
                if (runConfig)
                {
                    ConfigHelper.Instance.ConfigCompleteEvent += OnConfigComplete;
                    ConfigHelper.Instance.RunConfig();

                }
                else
                {
                    if (!AppState.Instance.HasSetUpApp)
                    {
                        UserDetailsHelper.Instance.UserDetailsCompleteEvent += OnUserDetailsComplete;
                        UserDetailsHelper.Instance.RunUserDetails(false);
                    }
                    else if (!AppState.Instance.HasCredit(500))
                    {
                        UserDetailsHelper.Instance.UserDetailsCompleteEvent += OnUserDetailsComplete;
                        UserDetailsHelper.Instance.RunUserDetails(true);
                    }
                }
            }
        }

        /// <summary>
        /// TryGetValue leaves state null when the key is absent, hence the null check. The query
        /// key is removed after use so that a later return to this page does not start tagging
        /// again. The FirstLoadState branch only runs until some other state has been assigned: a
        /// previously entered tag goes straight to MainState, an agreed EULA runs config, and
        /// otherwise the EULA popup is shown.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {     
            string state = "";
            NavigationContext.QueryString.TryGetValue("state", out state);
            if (state != null && state.Equals(MainPageState.RecordTagState.ToString()))
            {
                AppState.Instance.CurrentTaggingIsOnStartup = true;
                StartTagging();
                NavigationContext.QueryString.Remove("state");
            }
            else if (IsRecordingTag)
            {
                this.State = MainPageState.RecordTagState;
                IsRecordingTag = false;
            }
            else if (this.State == MainPageState.FirstLoadState)
            {
                if (AppState.Instance.HasEnteredTag)
                {
                    this.State = MainPageState.MainState;
                }
                else if (AppState.Instance.IsEulaAgreed)
                {
                    CheckAndDoConfig();
                }
                else
                {
                    this.State = MainPageState.EulaState;
                }
            }

            // reset binding
            var expression = RecentTagsListBox.GetBindingExpression(ListBox.ItemsSourceProperty);
            Binding binding = expression.ParentBinding;
            RecentTagsListBox.SetBinding(ListBox.ItemsSourceProperty, binding);

            // These run on every navigation, so the tag panel and list width reflect changes made
            // on other pages.
            CheckCanTag();
            AdjustListBoxSize();
        }
            

        /// <summary>
        /// Unsubscribing first keeps repeated config runs from stacking handlers. MessageBox.Show
        /// blocks until it is dismissed, so GoBack happens only after the user has read the alert.
        /// Before first setup any failure leaves the page; after setup it shows the error panel
        /// instead.
        /// </summary>
        private void OnConfigComplete(object sender, ConfigHelper.ConfigCompleteEventArgs e)
        {
            ConfigHelper.Instance.ConfigCompleteEvent -= OnConfigComplete;

            if (!String.IsNullOrEmpty(e.AlertMessage))
            {
                MessageBox.Show(e.AlertMessage, "Garsario", MessageBoxButton.OK);

                if (!AppState.Instance.HasSetUpApp)
                {
                    NavigationService.GoBack();
                }
                else
                {
                    this.HasStartupConfigError = true;
                    CheckHasStartupConfigError();
                }
            }
            else if (!e.ConfigSuccessful)
            {
                if (!AppState.Instance.HasSetUpApp)
                {
                    
                    if (e.ErrorCode != 0)
                    {
                        MessageBox.Show(Resource1.OfflineErrorAlert + " " + String.Format(Resource1.ErrorCodeDisplay, e.ErrorCode));
                    }
                    else
                    {
                        MessageBox.Show(Resource1.ConnectionErrorAlert, "Garsario", MessageBoxButton.OK);
                    }
                    NavigationService.GoBack();
                }
                else
                {
                    this.HasStartupConfigError = true;
                    CheckHasStartupConfigError();
                }
            }
            else if (!AppState.Instance.HasSetUpApp || SetServiceIdCommand.HasChangedSinceLastExecute())
            {
                UserDetailsHelper.Instance.UserDetailsCompleteEvent += OnUserDetailsComplete;
                UserDetailsHelper.Instance.RunUserDetails(false);
            }
            else if (!AppState.Instance.HasCredit(500))
            {
                UserDetailsHelper.Instance.UserDetailsCompleteEvent += OnUserDetailsComplete;
                UserDetailsHelper.Instance.RunUserDetails(true);
            }
        }

        /// <summary>
        /// A failed run only counts as failure when it was not part of a credit check; a failed
        /// credit check still moves on to MainState and marks the app as set up.
        /// </summary>
        public void OnUserDetailsComplete(object sender, UserDetailsHelper.UserDetailsCompleteEventArgs e)
        {
            bool success = true;
            UserDetailsHelper.Instance.UserDetailsCompleteEvent -= OnUserDetailsComplete;
            if (!e.UserDetailsSuccessful && !e.IsAsPartOfCreditCheck)
            {
                if (e.ErrorCode != 0)
                {
                    MessageBox.Show(Resource1.OfflineErrorAlert + " " + String.Format(Resource1.ErrorCodeDisplay, e.ErrorCode));
                }
                else
                {
                    MessageBox.Show(Resource1.ConnectionErrorAlert, "Garsario", MessageBoxButton.OK);
                }
                success = false;
                NavigationService.GoBack();
            }
            if (success)
            {
                CheckCanTag();
                this.State = MainPageState.MainState;
                SetHasSetUpApp.Execute();
            }
        }

        private void StartTagButton_Click(object sender, RoutedEventArgs e)
        {
            StartTagging();
        }

        /// <summary>
        /// Clearing SelectedItem at the end raises this handler again, and that call returns early
        /// on the null check. Clearing it also lets the same item be tapped again.
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;

            if (!_Loaded || listBox.SelectedItem == null)
            {
                return;
            }

            var selectedTagVO = listBox.SelectedItem as TagVO;

            // An item with Id -1 opens the full tag list instead of a single tag's detail page.
            if (selectedTagVO.Id == -1)
            {
                TransitioningContentControl.Instance.Transition = "DefaultTransition";
                NavigationService.Navigate(new Uri("/IxbeTor;component/Controls/TagListPage.xaml", UriKind.Relative));
            }
            else
            {
                TransitioningContentControl.Instance.Transition = "DefaultTransition";
                NavigationService.Navigate(new Uri("/IxbeTor;component/Controls/TagDetailPage.xaml?tagId=" + selectedTagVO.Id, UriKind.Relative));
            }
            listBox.SelectedItem = null;
        }

        /// <summary>
        /// When offline, the user is told why and the page returns to MainState, which also closes
        /// the NoTagState popup and bar.
        /// </summary>
        private void StartTagging()
        {
            if (!AppState.Instance.IsNetworkAvailable)
            {
                MessageBox.Show(Resource1.MainScreenOfflineText, "Garsario", MessageBoxButton.OK);
                this.State = MainPageState.MainState;
                return;
            }

            this.State = MainPageState.RecordTagState;
        }

        /// <summary>
        /// Items are laid out in two rows, so the width is ceil(count / 2) columns of 187 pixels.
        /// For example, 5 tags give 3 columns and a width of 561. Without an ItemsSource the width
        /// is fixed at 935, five columns' worth. The cast requires an ObservableCollection of
        /// TagVO; any other source type gives null and the Count read throws.
        /// </summary>
        private void AdjustListBoxSize()
        {
            int itemWidth = 187; // this accounts for a border drawn 3 pixels around an item, makes them fit perfectly

            if (RecentTagsListBox.ItemsSource == null)
            {
                RecentTagsGrid.Width = 935;
                return;
            }

            int count = (RecentTagsListBox.ItemsSource as ObservableCollection<TagVO>).Count;
            
            // A count of 0 or 1 shows the no-tags text and returns the width to automatic (NaN).
            if(count > 1)
            {
                var columns = (int)Math.Ceiling(count / 2.0);
                RecentTagsGrid.Width = columns * itemWidth;
                NoTagsTextBlock.Visibility = Visibility.Collapsed;
                RecentTagsListBox.Visibility = Visibility.Visible;
            }
            else
            {
                RecentTagsGrid.Width = Double.NaN;
                NoTagsTextBlock.Visibility = Visibility.Visible;
                RecentTagsListBox.Visibility = Visibility.Collapsed;
             }
        }
 
        /// <summary>
        /// Pinning is offered only when no tag-now tile already exists.
        /// </summary>
        private void TagButtonContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            Microsoft.Phone.Shell.ShellTile shortcutTile = ShellTilesHelper.GetTagNowShortcutTile();
            AppState.Instance.CanPinTagNowToStart = (shortcutTile == null);
        }

        private void TagButtonPinToStartContextMenuItem_Clicked(object sender, RoutedEventArgs e)
        {
            PinTagNowToStartCommand.Execute();
        }

        private void TagButtonStartTaggingContextMenuItem_Clicked(object sender, RoutedEventArgs e)
        {
            StartTagging();
        }

        /// <summary>
        /// Closes the menu that owns the clicked item by reaching it through the item's Parent.
        /// </summary>
        private void TagButtonCancelContextMenuItem_Clicked(object sender, RoutedEventArgs e)
        {	
		    Microsoft.Phone.Controls.MenuItem menuItem = (Microsoft.Phone.Controls.MenuItem)sender;
		    if (menuItem != null)
		    {
			    Microsoft.Phone.Controls.ContextMenu contextMenu = (Microsoft.Phone.Controls.ContextMenu)menuItem.Parent;
			    if (contextMenu != null)
			    {
				    contextMenu.IsOpen = false;
			    }
		    }
        }

        #region App Bar

        /// <summary>
        /// Unlike StartTagging, going offline here keeps the current state, so the NoTagState popup
        /// and bar stay up.
        /// </summary>
        void TagNow_Click(object sender, EventArgs e)
        {
            if(!AppState.Instance.IsNetworkAvailable)
            {
                MessageBox.Show("Sorry, it is not possible to tag without a network connection.", "Garsario", MessageBoxButton.OK);
                return;
            }

            this.State = MainPageState.RecordTagState;
        }

        /// <summary>
        /// Moving to MainState first closes the NoTagState popup and removes its bar before the
        /// command runs.
        /// </summary>
        void ZunePass_Click(object sender, EventArgs e)
        {
            this.State = MainPageState.MainState;
            BuyZunePassCommand.Execute();
        }

        /// <summary>
        /// As with the Zune pass item, the NoTagState popup and bar are closed before navigating to
        /// the tag list.
        /// </summary>
        void MyTags_Click(object sender, EventArgs e)
        {
            this.State = MainPageState.MainState;
            TransitioningContentControl.Instance.Transition = "DefaultTransition";
            NavigationService.Navigate(new Uri("/IxbeTor;component/Controls/TagListPage.xaml", UriKind.Relative));
        }

        void ContactSupport_Click(object sender, EventArgs e)
        {
            ContactSupportCommand.Execute();
        }

        void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            UpgradeApp.Execute();
        }
        #endregion

    }
}
