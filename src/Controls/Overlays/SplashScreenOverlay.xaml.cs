using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.ComponentModel;

namespace IxbeTor.Controls.Overlays
{
	public partial class SplashScreenOverlay : UserControl
    {
        private Timer splashScreenTimer;
		
        public SplashScreenOverlay()
        {
            this.InitializeComponent();
        }

        // Called when a nested content control, containing this user control, navigates to this content.
        public void Show()
        {
			this.Visibility = System.Windows.Visibility.Visible;

			// The timer callback runs on a thread-pool thread, first after 2000 ms and then every
			// 2000 ms until it disposes itself.
			TimerCallback splashScreenUpdateMethod = new TimerCallback( this.SplashScreenUpdate );
            
            // 24/04/12 Start a 2 second timer.
            this.splashScreenTimer = new Timer( splashScreenUpdateMethod, null, 2000, 2000 );
        }

        public void Hide()
        {
			this.Visibility = System.Windows.Visibility.Collapsed;
        }
		
        public void SplashScreenUpdate( object state )
        {
            // We don't navigate until the configuration and user details have been retrieved.
            if ( ( !IxbeTor.Helpers.ConfigHelper.Instance.GettingConfig ) &&
                 ( !IxbeTor.Helpers.UserDetailsHelper.Instance.GettingUserDetails ) )
            {
                // Reading page state here happens off the UI thread; only the state change below
                // is marshalled to the dispatcher.
                if ( MainPage.Instance.State != MainPage.MainPageState.SplashScreenState )
                {
                    // 24/04/12 We are not in the splash screen state any more. Commit suicide.
                    this.splashScreenTimer.Dispose();
                    return;
                }

                // The state change touches UI and must run on the UI thread; the timer is disposed
                // there too so a later tick cannot switch state twice.
                this.Dispatcher.BeginInvoke( () =>
                    {
                        MainPage.Instance.State = MainPage.MainPageState.MainState;
                        this.splashScreenTimer.Dispose();
                    }
                    );
            }
        }

        // 24/04/12 This is the Hardware Back Key behaviour for this screen.
        public void OnBackKeyPress(CancelEventArgs e)
        {
        }

    }
}
