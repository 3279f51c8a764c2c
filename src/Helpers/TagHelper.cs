/*
 * Runs one tagging session at a time as a lazily created singleton. It records from the default
 * microphone until a fixed byte count is reached, passes the audio through Resample.DoResample,
 * and packs it A-law compressed into a WAV stream that it sends through GarsarioNet. It then polls
 * for the match result every five seconds while the service answers 16000. Progress goes out
 * through four public delegate fields: a roughly 60 Hz recording update, status changes, and a
 * complete or an incomplete outcome. The client, request and WAV stream outlive a session, which
 * is what lets StartTagging resume from uploading or matching after an earlier recording or
 * upload. CancelTagging stops every stage and reports Idle.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using System.Windows.Threading;
using System.Windows;
using IxbeTor.API;
using IxbeTor.Command;
using IxbeTor.VO;
using IxbeTor.Model;

namespace IxbeTor.Helpers
{
    public class TagHelper
    {
        /// <summary>
        /// Passed as the last argument of every result request, both the first and each retry.
        /// </summary>
        private const int ART_WIDTH = 340;

        /// <summary>
        /// Milliseconds between result polls while the service answers 16000.
        /// </summary>
        private const int REQUESTRESULTS_RETRYINTERVAL = 5000;

        private MemoryStream recordStream;
        private MemoryStream resampleStream;
        private MemoryStream aLawCompressStream;
        /// <summary>
        /// The finished WAV, kept so that an upload retry can resend it without recording again.
        /// </summary>
        private MemoryStream waveStream;

        private GarsarioNet garsarioNet;
        /// <summary>
        /// Shared by upload, matching and polling: startMatching rewrites its path and requestId in
        /// place.
        /// </summary>
        private GarsarioRequest garsarioRequest;

        private byte[] recordBuffer;
        private long recordLength;
        /// <summary>
        /// Target byte count; recording stops once recordLength reaches it.
        /// </summary>
        private long recordTotalLength;
        private DateTime startTick;
        private double lastVolume;

        private bool recording = false;
        /// <summary>
        /// uploading and matching let the stop methods detach handlers only when a stage is
        /// actually running.
        /// </summary>
        private bool uploading = false;
        private bool matching = false;

        private Microphone recordMic = Microphone.Default;

        private DispatcherTimer taggingUpdateTimer;
        private DispatcherTimer matchingRetryTimer;

        private static TagHelper _Instance;

        public DateTime StartTick
        {
            get { return startTick; }
            set { startTick = value; }
        }

        public double LastVolume
        {
            get { return lastVolume; }
            set { lastVolume = value; }
        }

        public static TagHelper Instance
        {
            get
            {
                // Created on first access; the private constructor keeps it the only instance.
                if ( _Instance == null )
                {
                    _Instance = new TagHelper();
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Public delegate fields rather than events, so subscribers use += and -=, and every raise
        /// checks for null first.
        /// </summary>
        public RecordingUpdateEventHandler RecordingUpdateEvent;
        public TaggingStatusEventHandler TaggingStatusChanged;
        public TaggingCompleteEventHandler TaggingComplete;
        public TaggingIncompleteEventHandler TaggingIncomplete;

        private TagHelper()
        {
            taggingUpdateTimer = new DispatcherTimer();
            // 1000 / 60 ≈ 16.7 ms, about 60 recording updates a second, used for the overlay
            // animation.
            taggingUpdateTimer.Interval = TimeSpan.FromMilliseconds( 1.0 / 60.0 * 1000.0 );
            taggingUpdateTimer.Tick += new EventHandler( timer_Tick );

            taggingUpdateTimer.Stop();

            matchingRetryTimer = new DispatcherTimer();
            matchingRetryTimer.Interval = TimeSpan.FromMilliseconds( REQUESTRESULTS_RETRYINTERVAL );
            matchingRetryTimer.Tick += new EventHandler( retry_Tick );

            matchingRetryTimer.Stop();
        }

        private void ChangeTaggingStatus( TaggingStatus status )
        {
            if ( TaggingStatusChanged != null )
            {
                TaggingStatusChanged.Invoke( this, new TaggingStatusEventArgs( status ) );
            }
        }

        private void FireTaggingComplete( bool matchSuccessful, bool matchError, bool orbitError, int errorCode, TagVO tag, bool inGracePeriod )
        {
            if ( errorCode != 0 )
            {
                // 13/06/12 Force the configuration fetch on the next Tagging request.
                SetLastConfigDateTimeCommand.Execute( DateTime.MinValue );
            }
            
            if ( TaggingComplete != null )
            {
                TaggingComplete.Invoke( this, new TaggingCompleteEventArgs( matchSuccessful, matchError, orbitError, errorCode, tag, inGracePeriod ) );
            }
        }

        private void FireTaggingIncomplete( bool creditError, bool audioError, bool otherOrbitError, int errorCode )
        {
            if ( errorCode != 0 )
            {
                // 13/06/12 Force the configuration fetch on the next Tagging request.
                SetLastConfigDateTimeCommand.Execute( DateTime.MinValue );
            }
            
            if ( TaggingIncomplete != null )
            {
                TaggingIncomplete.Invoke( this, new TaggingIncompleteEventArgs( creditError, audioError, otherOrbitError, errorCode ) );
            }
        }

        public enum StartTaggingState
        {
            kStartFromRecording = 0,
            kStartFromUploading = 1,
            kStartFromMatching = 2
        }

        public void StartTagging( StartTaggingState startState = StartTaggingState.kStartFromRecording )
        {
            switch ( startState )
            {
                case StartTaggingState.kStartFromRecording:
                {
                    this.startRecording();
                    break;
                }
                case StartTaggingState.kStartFromUploading:
                {
                    this.uploadAudio();
                    break;
                }
                default:
                {
                    // Relies on a request made by an earlier upload; garsarioRequest is null if no
                    // upload has happened yet.
                    this.startMatching( garsarioRequest.requestId );
                   break;
                }
            }
        }

        public void CancelTagging()
        {
            stopRecording();
            stopUploading();
            stopMatching();
            taggingUpdateTimer.Stop();

            this.ChangeTaggingStatus( TaggingStatus.Idle );
        }

        private void startRecording()
        {
            // A second start while recording is ignored, which keeps the microphone handler from
            // being attached twice.
            if ( !recording )
            {
                recording = true;

                this.ChangeTaggingStatus( TaggingStatus.Recording );

                recordStream = new MemoryStream();
                recordLength = 0;

                recordMic.BufferDuration = TimeSpan.FromMilliseconds( 100.0 );
                // Buffer bytes per 100 ms times ten per second times SampleSeconds: if 100 ms is
                // 3200 bytes and SampleSeconds is 10, the target is 320,000 bytes.
                recordTotalLength = recordMic.GetSampleSizeInBytes( recordMic.BufferDuration ) * IxbeTor.Model.AppState.Instance.SampleSeconds * 10;
                recordBuffer = new byte[recordTotalLength];

                recordMic.BufferReady += new EventHandler<EventArgs>( microphoneBufferReady );

                recordMic.Start();

                // Base time for the elapsed value that timer_Tick reports.
                this.StartTick = DateTime.Now;

                taggingUpdateTimer.Start();
            }
        }

        private void stopRecording()
        {
            recording = false;

            recordMic.BufferReady -= new EventHandler<EventArgs>( microphoneBufferReady );
            recordMic.Stop();

            if ( recordStream != null )
            {
                // Trims any overshoot from the last buffer, so processing always sees exactly
                // recordTotalLength bytes.
                recordStream.SetLength( recordTotalLength );
            }

        }

        private void timer_Tick( object sender, EventArgs e )
        {
            if ( RecordingUpdateEvent != null )
            {
                RecordingUpdateEvent.Invoke( this, new RecordingUpdateEventArgs( DateTime.Now - startTick, this.LastVolume ) );
            }
        }

        private void microphoneBufferReady( object sender, EventArgs e )
        {
            int numberOfBytes = recordMic.GetData( recordBuffer );
            int peak = 0;

            // Steps two bytes at a time, one 16-bit sample per step.
            for ( int counter = 0; counter < numberOfBytes; counter += 2 )
            {
                Int16 sample = BitConverter.ToInt16( recordBuffer, counter );
                // peak starts at 0, so only positive samples can raise it.
                peak = System.Math.Max( sample, peak );
            }

            // Maps the peak into 0.5–1.5: silence gives 0.5, a peak of 16384 about 1.0, and full
            // scale 1.5.
            this.LastVolume = (double)peak / Int16.MaxValue + 0.5;

            recordLength += numberOfBytes;
            recordStream.Write( recordBuffer, 0, numberOfBytes );

            // Recording must stop before processing reads recordStream, and processing must finish
            // before the upload reads waveStream.
            if ( recordLength >= recordTotalLength )
            {
                stopRecording();
                processAudio();
                uploadAudio();
            }            
        }

        private void processAudio()
        {
            byte[] resampledBuffer = Resample.DoResample( recordStream.ToArray() );

            resampleStream = new MemoryStream();
            resampleStream.Write( resampledBuffer, 0, resampledBuffer.Length );

            aLawCompressStream = new MemoryStream();
            // Each 16-bit sample becomes one A-law byte, so the output is half the resampled
            // length, e.g. 16000 bytes become 8000.
            for ( int counter = 0; counter < resampleStream.Length; counter += 2 )
            {
                byte compressed = ALaw.LinearToALawSample( BitConverter.ToInt16( resampleStream.GetBuffer(), counter ) );
                aLawCompressStream.WriteByte( compressed );
            }

            // For 8000 compressed bytes this gives size 8050 and data_size 8000.
            WaveFile.WaveHeader compressHeader = new WaveFile.WaveHeader( Convert.ToInt32( aLawCompressStream.Length ), 8000, true );
            compressHeader.format_tag = 6;              // ALAW
            compressHeader.block_align = 1;
            compressHeader.bits_per_sample = 8;
            // One byte per sample at 8000 Hz mono, so both the block alignment and the byte rate
            // follow from a single byte.
            compressHeader.avg_bytes_sec = 8000;

            waveStream = WaveFile.WriteWaveFile( compressHeader, aLawCompressStream.ToArray() );
        }

        #region Upload Code
        private void uploadAudio()
        {
            uploading = true;

            this.ChangeTaggingStatus( TaggingStatus.Uploading );

            // A fresh client per upload; startMatching and the poll timer go on using it.
            garsarioNet = new GarsarioNet();
            garsarioRequest = new GarsarioRequest();

            GarsarioConfig config = AppState.Instance.GarsarioConfig;

            garsarioRequest.hostname = config.hostname;
            garsarioRequest.port = config.port;
            garsarioRequest.path = config.dorecognition;
            garsarioRequest.deviceid = AppState.Instance.DeviceId;
            garsarioRequest.service = AppState.Instance.ServiceId;
            garsarioRequest.language = config.language;
            garsarioRequest.model = config.model;
            garsarioRequest.appid = config.appid;

            // The handler is attached before the request is sent so the reply cannot be missed.
            garsarioNet.FinishedRecognitionHandler += new GarsarioNet.RecognitionEventHandler( recognitionFinished );
            // Length is passed with GetBuffer because the buffer can be longer than the data
            // written.
            garsarioNet.EncDoRecognition( garsarioRequest, AppState.Instance.DeviceId, 1, config.key, config.token, "test.wav", waveStream.GetBuffer(), (int)waveStream.Length );
        }

        private void stopUploading()
        {
            if ( uploading )
            {
                uploading = false;
                // Detaching means a reply that comes in after cancellation is ignored.
                garsarioNet.FinishedRecognitionHandler -= new GarsarioNet.RecognitionEventHandler( recognitionFinished );
            }
        }

        private void recognitionFinished( object sender, GarsarioNet.FinishedRecognitionEventArgs args )
        {
            uploading = false;
            garsarioNet.FinishedRecognitionHandler -= new GarsarioNet.RecognitionEventHandler( recognitionFinished );

            // A zero request id, a transport failure or any service error code all end the run
            // here; only a clean reply goes on to matching.
            if ( ( args.requestId == 0 ) || ( !args.success ) || ( garsarioNet.Response.errorCode != 0 ) )
            {
                taggingUpdateTimer.Stop();
                this.ChangeTaggingStatus( TaggingStatus.Idle );

                if ( args.success )
                {
                    // These two codes are reported as a credit error, which leads the overlay to
                    // refresh user details.
                    if (( garsarioNet.Response.errorCode == 16052 ) ||
                        ( garsarioNet.Response.errorCode == 16110 ))
                    {
                        this.FireTaggingIncomplete( true, false, false, garsarioNet.Response.errorCode );
                    }
                    else if (( garsarioNet.Response.errorCode == 16022 ) ||
                             ( garsarioNet.Response.errorCode == 16030 ) ||
                             ( garsarioNet.Response.errorCode == 16031 ) ||
                             ( garsarioNet.Response.errorCode == 16032 ))
                    {
                        // These four codes are reported as an audio error, which leads the overlay
                        // to record again.
                        this.FireTaggingIncomplete( false, true, false, garsarioNet.Response.errorCode );
                    }
                    else
                    {
                        this.FireTaggingIncomplete( false, false, true, garsarioNet.Response.errorCode );
                    }
                }
                else
                {
                    // A transport failure sets no flags and carries code 0, so the overlay shows
                    // the connection error and retries from uploading.
                    this.FireTaggingIncomplete( false, false, false, 0 );
                }
            }
            else
            {
                this.startMatching( args.requestId );
            }
        }
        #endregion

        #region Match Code
        /// <summary>
        /// Needs garsarioNet and garsarioRequest from an earlier upload; the recording update timer
        /// keeps running through this stage.
        /// </summary>
        private void startMatching( ulong requestId )
        {
            matching = true;

            this.ChangeTaggingStatus( TaggingStatus.Matching );

            garsarioNet.FinishedResultHandler += new GarsarioNet.ResultEventHandler( resultFinished );

            GarsarioConfig config = AppState.Instance.GarsarioConfig;

            // Turns the upload request into a result request by switching the path and adding the
            // id returned by recognition.
            garsarioRequest.path = config.requestresult;
            garsarioRequest.requestId = requestId;

            garsarioNet.EncGetResult( garsarioRequest, AppState.Instance.DeviceId, 1,
                                    AppState.Instance.GarsarioConfig.key, AppState.Instance.GarsarioConfig.token, AppState.Instance.GarsarioConfig.timeout,
                                    ART_WIDTH );
        }

        private void stopMatching()
        {
            if ( matching )
            {
                matching = false;

                taggingUpdateTimer.Stop();
                matchingRetryTimer.Stop();

                // Detaching means a poll reply that comes in after cancellation is ignored.
                garsarioNet.FinishedResultHandler -= new GarsarioNet.ResultEventHandler( resultFinished );

                this.ChangeTaggingStatus( TaggingStatus.Idle );
            }
        }

        private void resultFinished( object sender, GarsarioNet.FinishedResultEventArgs args )
        {
            // The retry timer then fires retry_Tick every five seconds until a reply with another
            // code, or stopMatching, stops it.
            if ( garsarioNet.Response.errorCode == 16000 )
            {
                // 23/08/12 No Match yet.
                matchingRetryTimer.Start();
            }
            else
            {
                // 23/08/12 Matching Processing is done, one way or the other.

                taggingUpdateTimer.Stop();
                // Every stage of the run is over here, so both timers stop and the handler is
                // detached before listeners are told.
                matchingRetryTimer.Stop();
                garsarioNet.FinishedResultHandler -= new GarsarioNet.ResultEventHandler( resultFinished );

                this.ChangeTaggingStatus( TaggingStatus.Idle );

                if ( args.newTag != null )
                {
                    // 23/08/12 Match Succeeded.
                    var addedTag = AddTagCommand.Execute( args.newTag );
                    // The listener receives the tag as returned by AddTagCommand, not the raw one
                    // from the reply.
                    this.FireTaggingComplete( true, false, false, 0, addedTag, args.inGracePeriod );
                }
                else if (( args.matchError ) || ( garsarioNet.Response.errorCode != 0 ))
                {
                    // 23/08/12 Match Failed with Error.
                    this.FireTaggingComplete( false, args.matchError, ( garsarioNet.Response.errorCode != 0 ), garsarioNet.Response.errorCode, null, args.inGracePeriod );
                }
                else
                {
                    // 23/08/12 Match Failed.
                    this.FireTaggingComplete( false, false, false, 0, null, args.inGracePeriod );
                }

            }
        }

        /// <summary>
        /// Sends the same result request again with the request id from the first attempt.
        /// </summary>
        void retry_Tick( object sender, EventArgs e )
        {
            garsarioNet.EncGetResult( garsarioRequest, AppState.Instance.DeviceId, 1,
                                    AppState.Instance.GarsarioConfig.key, AppState.Instance.GarsarioConfig.token, AppState.Instance.GarsarioConfig.timeout,
                                    ART_WIDTH );
        }

        #endregion
    }
}
