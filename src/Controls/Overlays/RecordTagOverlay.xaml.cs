/*
 * Drives the recording overlay: it starts a tagging run on TagHelper, turns the run's events into
 * a growing, pulsing partial ellipse and a status line, and decides what follows when the run
 * ends. Show registers the four handlers before starting recording, and Hide removes them before
 * cancelling the run. A successful match navigates to the tag's detail page. A failure prompts the
 * user, and OK restarts the run from the stage that failed; audio errors get at most one retry in
 * a row, tracked by hasJustRetriedAudioError. Every other outcome sets MainPage's state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using IxbeTor.Helpers;
using IxbeTor.Resources.Languages;
using System.ComponentModel;
using IxbeTor.Model;

namespace IxbeTor.Controls.Overlays
{
    public partial class RecordTagOverlay : UserControl
    {
        /// <summary>
        /// Set when an audio-error retry has just been started, so a second consecutive audio error
        /// shows the no-retry message instead of offering another retry.
        /// </summary>
        private bool hasJustRetriedAudioError = false;

        public RecordTagOverlay()
        {
            InitializeComponent();
        }

        // Called when a nested content control, containing this user control, navigates to this content.
        public void Show()
        {
			this.Visibility = System.Windows.Visibility.Visible;
			
			// Each showing begins with its own retry allowance.
			this.hasJustRetriedAudioError = false;
			
            // Handlers are attached before tagging starts because startRecording raises the
            // Recording status at once, and that status must reach this overlay to set the text.
            RegisterForTaggingEvents();
            TagHelper.Instance.StartTagging(TagHelper.StartTaggingState.kStartFromRecording);
			
        }

        public void Hide()
        {
			this.Visibility = System.Windows.Visibility.Collapsed;
			
            // Detaching first keeps the Idle status that CancelTagging raises away from this
            // overlay.
            UnregisterForTaggingEvents();
            TagHelper.Instance.CancelTagging();

            IxbeTor.Model.AppState.Instance.CurrentTaggingIsOnStartup = false;
        }

        // 24/04/12 This is the Hardware Back Key behaviour for this screen.
        public void OnBackKeyPress(CancelEventArgs e)
        {
            // At startup the event is left uncancelled, so the default back navigation goes ahead.
            if ( ! IxbeTor.Model.AppState.Instance.CurrentTaggingIsOnStartup )
            {
                // 24/04/12 Back to Main state i.e. To take a screen shot.
                MainPage.Instance.State = MainPage.MainPageState.MainState;

                // 24/04/12 Block navigation.
                e.Cancel = true;
            }
            else
            {
                // 14/06/12 Do not call TagHelper.Instance.CancelTagging, interrupts the Tagging request at Startup.
            }
        }

        private void RegisterForTaggingEvents()
        {
            TagHelper.Instance.TaggingComplete += new TaggingCompleteEventHandler( OnTaggingComplete );
            TagHelper.Instance.TaggingIncomplete += new TaggingIncompleteEventHandler( OnTaggingIncomplete );
            TagHelper.Instance.RecordingUpdateEvent += new RecordingUpdateEventHandler( OnRecordingUpdate );
            TagHelper.Instance.TaggingStatusChanged += new TaggingStatusEventHandler( OnTaggingStatusChanged );
        }

        private void UnregisterForTaggingEvents()
        {
            // A new delegate removes the earlier one because delegates compare equal when the
            // target and method match.
            TagHelper.Instance.TaggingComplete -= new TaggingCompleteEventHandler( OnTaggingComplete );
            TagHelper.Instance.TaggingIncomplete -= new TaggingIncompleteEventHandler( OnTaggingIncomplete );
            TagHelper.Instance.RecordingUpdateEvent -= new RecordingUpdateEventHandler( OnRecordingUpdate );
            TagHelper.Instance.TaggingStatusChanged -= new TaggingStatusEventHandler( OnTaggingStatusChanged );
        }

        private void OnRecordingUpdate( object sender, RecordingUpdateEventArgs e )
        {
            // Fraction of the recording done: 3 s elapsed of a 10-second sample gives 0.3.
            double barFraction = e.TimeElapsed.TotalSeconds / IxbeTor.Model.AppState.Instance.SampleSeconds;
            _PartialEllipse.FillAmount = barFraction;

            CompositeTransform transform = _PartialEllipse.RenderTransform as CompositeTransform;
            // Target scale grows with volume and pulses once per π seconds through the absolute
            // sine term.
            double newScale = 1.2 + e.Volume * 0.1 + Math.Abs( Math.Sin( e.TimeElapsed.TotalSeconds ) * 0.2 );
            // Moves 10% of the way toward the target on each tick: with a target of 1.25 and
            // ScaleX at 1.0, the new value is 0.125 + 0.9 = 1.025.
            double newValue = newScale * 0.1 + transform.ScaleX * 0.90;
            transform.ScaleX = newValue;
            transform.ScaleY = newValue;

            _PartialEllipse.RenderTransform = transform;

            // Origin runs from 0 to 0.2 as the recording goes from start to full.
            _PartialEllipse.Origin = barFraction * 0.2;
        }

        private void OnTaggingStatusChanged( object sender, TaggingStatusEventArgs e )
        {
            // Idle has no case, so the last status text stays in place after a run stops.
            switch ( e.Status )
            {
                case TaggingStatus.Recording:
                {
                    TaggingStatusTextBlock.Text = Resource1.StatusListening;
                    break;
                }
                case TaggingStatus.Uploading:
                {
                    TaggingStatusTextBlock.Text = Resource1.StatusSending;
                    break;
                }
                case TaggingStatus.Matching:
                {
                    TaggingStatusTextBlock.Text = Resource1.StatusMatching;
                    break;
                }
                case TaggingStatus.Complete:
                {
                    // Once the run reports Complete, the ellipse stops receiving animation
                    // updates.
                    TagHelper.Instance.RecordingUpdateEvent -= new RecordingUpdateEventHandler( OnRecordingUpdate );
                    break;
                }
            }
        }

        private void OnTaggingComplete( object sender, TaggingCompleteEventArgs e )
        {
            if ( e.MatchSuccessful )
            {
                MainPage.Instance.State = MainPage.MainPageState.MainState;
                // The tag id is appended as a query value, e.g. tagId=42, for the detail page to
                // read.
                MainPage.Instance.NavigationService.Navigate( new Uri( "/IxbeTor;component/Controls/TagDetailPage.xaml?tagId=" + e.Tag.Id, UriKind.RelativeOrAbsolute ) );

                if ( e.InGracePeriod )
                {
                    // 24/04/12 If In Grace Period assume there may be a non-default advertiser.
                    UserDetailsHelper.Instance.UserDetailsCompleteEvent += MainPage.Instance.OnUserDetailsComplete;
                    // The handler is attached before the request so that its completion reaches
                    // MainPage.
                    UserDetailsHelper.Instance.RunUserDetails(true);
                }
            }
            else
            {
                if ( ( e.MatchError ) || ( e.OrbitError ) )
                {
                    // Both branches below reassign this, because one of the two error flags is set
                    // here.
                    MessageBoxResult retry = MessageBoxResult.OK;
                    if ( e.MatchError )
                    {
                        retry = MessageBox.Show( Resource1.TaggingConnectionError, "", MessageBoxButton.OKCancel );
                    }
                    else if ( e.OrbitError )
                    {
                        retry = MessageBox.Show( Resource1.TaggingOrbitError + " " + string.Format( Resource1.ErrorCodeDisplay, e.OrbitErrorCode ), "", MessageBoxButton.OKCancel );
                    }

                    if ( retry == MessageBoxResult.OK )
                    {
                        // Retrying from matching reuses the request from the earlier upload
                        // instead of recording again.
                        TagHelper.Instance.StartTagging( TagHelper.StartTaggingState.kStartFromMatching );
                    }
                    else
                    {																	
                        MainPage.Instance.State = MainPage.MainPageState.MainState;
                    }
                    
                }
                else
                {
                    // No error and no tag means the service found no match.
                    MainPage.Instance.State = MainPage.MainPageState.NoTagState;
                }
            }
        }

        private void OnTaggingIncomplete( object sender, TaggingIncompleteEventArgs e )
        {
            if ( e.CreditError )
            {
                // A credit error goes straight to a user-details refresh with no prompt; the
                // overlay returns to the main state.
                UserDetailsHelper.Instance.UserDetailsCompleteEvent += MainPage.Instance.OnUserDetailsComplete;
                UserDetailsHelper.Instance.RunUserDetails(true);
                MainPage.Instance.State = MainPage.MainPageState.MainState;
                return;
            }
            else if ( ( e.AudioError ) && ( this.hasJustRetriedAudioError ) )
            {
				// Reached only when the previous run was itself an audio-error retry.
				MessageBox.Show( Resource1.TaggingAudioErrorNoRetry );
                MainPage.Instance.State = MainPage.MainPageState.MainState;
                return;
            }

            MessageBoxResult retry = MessageBoxResult.OK;
            if ( e.AudioError )
            {
                retry = MessageBox.Show( Resource1.TaggingAudioError, "", MessageBoxButton.OKCancel );
            }
            else
            {
                // Any non-audio error restores the audio retry allowance.
                this.hasJustRetriedAudioError = false;

                if ( e.OtherOrbitError )
                {
                    retry = MessageBox.Show( Resource1.TaggingOrbitError + " " + string.Format( Resource1.ErrorCodeDisplay, e.OrbitErrorCode ), "", MessageBoxButton.OKCancel );
                }
                else
                {
                    retry = MessageBox.Show( Resource1.TaggingConnectionError, "", MessageBoxButton.OKCancel );
                }
            }

            if ( retry == MessageBoxResult.OK )
            {
                if ( e.AudioError )
                {
                    // Marks this run as the audio retry, so that one more audio error ends the run
                    // without another prompt.
                    this.hasJustRetriedAudioError = true;
                    TagHelper.Instance.StartTagging( TagHelper.StartTaggingState.kStartFromRecording );
                }
                else
                {
                    // Non-audio failures resend the WAV from the last recording rather than
                    // recording again.
                    TagHelper.Instance.StartTagging( TagHelper.StartTaggingState.kStartFromUploading );
                }
            }
            else
            {
                MainPage.Instance.State = MainPage.MainPageState.MainState;
            }
        }

        /// <summary>
        /// Only changes MainPage's state; the run itself is stopped through Hide.
        /// </summary>
        private void CancelButton_Click( object sender, RoutedEventArgs e )
        {
            MainPage.Instance.State = MainPage.MainPageState.MainState;
        }


    }

}
