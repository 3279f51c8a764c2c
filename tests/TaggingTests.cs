/*
 * Runs the whole tagging path through TagHelper. The IXBETOR_MICROPHONE variable points the
 * microphone at a WAV file the test writes, and the StandInServer on a free port answers the
 * uploads. The constructor wires TagHelper's status, complete and incomplete handlers into fields,
 * and Tag starts a run on the UI thread and waits on the finished event that either outcome sets.
 * The catalog.xml file beside the test binaries lists the track expected for each tone, so the
 * expected tag is read from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using GarsarioServer;
using IxbeTor.API;
using IxbeTor.Helpers;
using IxbeTor.Model;
using IxbeTor.VO;
using Xunit;

namespace IxbeTor.Tests
{
    /// <summary>
    /// Tagging a song as RecordTagOverlay runs it: the microphone stand-in plays a WAV file that
    /// the test writes, and the service stand-in recognises it.
    /// </summary>
    public class TaggingTests : IDisposable
    {
        private readonly StandInServer server;
        /// <summary>
        /// A unique name for each test instance keeps instances from sharing a sound file.
        /// </summary>
        private readonly string soundFile = Path.Combine(Path.GetTempPath(), "ixbetor-microphone-" + Guid.NewGuid().ToString("N") + ".wav");
        private readonly List<TaggingStatus> statuses = new List<TaggingStatus>();
        private readonly ManualResetEvent finished = new ManualResetEvent(false);
        private TaggingCompleteEventArgs complete;
        private TaggingIncompleteEventArgs incomplete;

        public TaggingTests()
        {
            TestState.Reset();
            server = StandInServer.StartOnFreePort();
            AppState.Instance.GarsarioConfig.hostname = "localhost:" + server.Port;
            AppState.Instance.DeviceId = "device-1";
            AppState.Instance.ServiceId = "service-1";
            Environment.SetEnvironmentVariable("IXBETOR_MICROPHONE", soundFile);

            TagHelper tagHelper = TagHelper.Instance;
            // Statuses are added under a lock because the handler may be called from a thread
            // other than the test's.
            tagHelper.TaggingStatusChanged = delegate(object sender, TaggingStatusEventArgs e) { lock (statuses) statuses.Add(e.Status); };
            // Either handler sets finished. complete and incomplete stay null until their handler
            // runs, which the Assert.Null checks rely on.
            tagHelper.TaggingComplete = delegate(object sender, TaggingCompleteEventArgs e) { complete = e; finished.Set(); };
            tagHelper.TaggingIncomplete = delegate(object sender, TaggingIncompleteEventArgs e) { incomplete = e; finished.Set(); };
        }

        public void Dispose()
        {
            // Tagging is cancelled on the UI thread first, so no run is still using the server or
            // the file when they are removed.
            TestState.OnUiThread(TagHelper.Instance.CancelTagging);
            server.Stop();
            Environment.SetEnvironmentVariable("IXBETOR_MICROPHONE", null);
            File.Delete(soundFile);
        }

        /// <summary>
        /// Nine seconds of 16 kHz 16-bit mono sound, made by sample(i).
        /// </summary>
        private void WriteSound(Func<int, short> sample)
        {
            // 16000 samples a second for 9 seconds at 2 bytes each gives 288000 bytes.
            byte[] pcm = new byte[16000 * 9 * 2];
            for (int i = 0; i < pcm.Length / 2; i++)
            {
                BitConverter.GetBytes(sample(i)).CopyTo(pcm, i * 2);
            }
            File.WriteAllBytes(soundFile, WaveFile.WriteWaveFile(new WaveFile.WaveHeader(pcm.Length, 16000, false), pcm).ToArray());
        }

        private void WriteTone(double hertz)
        {
            // The amplitude is 8000, well inside the short range, so only the frequency differs
            // between calls.
            WriteSound(delegate(int i) { return (short)(8000 * Math.Sin(2 * Math.PI * hertz * i / 16000)); });
        }

        private static XElement CatalogTrack(int tone)
        {
            XDocument catalog = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "catalog.xml"));
            // Single throws unless exactly one track has that tone.
            return catalog.Root.Elements("track").Single(track => (int)track.Attribute("tone") == tone);
        }

        private void Tag(TagHelper.StartTaggingState startState)
        {
            finished.Reset();
            TestState.OnUiThread(delegate { TagHelper.Instance.StartTagging(startState); });
            // Forty seconds covers the nine-second recording plus upload and matching.
            Assert.True(finished.WaitOne(40000), "tagging did not finish");
        }

        [Fact]
        public void TaggingACatalogToneSavesItsTag()
        {
            server.GrantCredit(500);
            XElement track = CatalogTrack(660);
            WriteTone(660);

            Tag(TagHelper.StartTaggingState.kStartFromRecording);

            Assert.Null(incomplete);
            Assert.True(complete.MatchSuccessful);
            // A full run goes through recording, uploading and matching and ends idle, with no
            // other statuses in between.
            Assert.Equal(new[] { TaggingStatus.Recording, TaggingStatus.Uploading, TaggingStatus.Matching, TaggingStatus.Idle }, statuses);
            TagVO tag = complete.Tag;
            Assert.Equal((string)track.Attribute("title"), tag.Title);
            Assert.Equal((string)track.Attribute("artist"), tag.Artist);
            Assert.Equal((string)track.Attribute("search"), tag.SearchTerms);
            Assert.Equal((string)track.Attribute("purchase"), tag.PurchaseUrl);
            Assert.Equal((string)track.Attribute("addOnUrl"), tag.AddOns.Single().Url);
            Assert.Equal(AddOnVO.AddOnType.UrlType, tag.AddOns.Single().Type);
            // The saved tag is the same object that was handed to the complete event.
            Assert.Same(tag, AppState.Instance.Tags.Single());

            TestState.ClearMemory();
            AppState.Instance.Load();
            Assert.Equal(tag.Title, AppState.Instance.Tags.Single().Title);
        }

        [Fact]
        public void SilenceFindsNoTag()
        {
            server.GrantCredit(500);
            WriteSound(delegate(int i) { return 0; });

            Tag(TagHelper.StartTaggingState.kStartFromRecording);

            Assert.Null(incomplete);
            // Silence completes normally, but with no match and no error flags, and nothing is
            // saved.
            Assert.False(complete.MatchSuccessful || complete.MatchError || complete.OrbitError);
            Assert.Empty(AppState.Instance.Tags);
        }

        [Fact]
        public void NoCreditAndClippedSoundAreRefused()
        {
            WriteTone(660);
            // No credit was granted, so the run is refused with a credit error.
            Tag(TagHelper.StartTaggingState.kStartFromRecording);
            Assert.True(incomplete.CreditError);
            Assert.Equal(16052, incomplete.OrbitErrorCode);
            // The refusal also leaves LastConfigDateTime at MinValue.
            Assert.Equal(DateTime.MinValue, AppState.Instance.LastConfigDateTime);

            server.GrantCredit(500);
            // A near full-scale square wave whose sign flips every 80 samples: a 160-sample
            // period, or 100 Hz at 16 kHz, which must be refused as an audio error.
            WriteSound(delegate(int i) { return (short)(i / 80 % 2 == 0 ? 32000 : -32000); });
            Tag(TagHelper.StartTaggingState.kStartFromRecording);
            Assert.True(incomplete.AudioError);
            Assert.False(incomplete.CreditError);
            Assert.Equal(16030, incomplete.OrbitErrorCode);
        }

        [Fact]
        public void AnUnreachableServiceFailsThenTheClipIsResent()
        {
            server.GrantCredit(500);
            WriteTone(440);
            AppState.Instance.GarsarioConfig.hostname = ServiceTests.UnreachableHost();

            Tag(TagHelper.StartTaggingState.kStartFromRecording);
            // An unreachable service raises none of the service's own error flags and gives code
            // 0.
            Assert.False(incomplete.CreditError || incomplete.AudioError || incomplete.OtherOrbitError);
            Assert.Equal(0, incomplete.OrbitErrorCode);

            incomplete = null;
            AppState.Instance.GarsarioConfig.hostname = "localhost:" + server.Port;
            // Starting from uploading resends the clip without recording again, and the service
            // matches it as the 440 Hz track.
            Tag(TagHelper.StartTaggingState.kStartFromUploading);
            Assert.Null(incomplete);
            Assert.Equal((string)CatalogTrack(440).Attribute("title"), complete.Tag.Title);
        }

        [Fact]
        public void CancellingWhileRecordingPostsNothing()
        {
            server.GrantCredit(500);
            WriteTone(660);
            int updates = 0;
            TagHelper.Instance.RecordingUpdateEvent = delegate { Interlocked.Increment(ref updates); };
            TestState.OnUiThread(delegate { TagHelper.Instance.StartTagging(TagHelper.StartTaggingState.kStartFromRecording); });
            // After half a second, recording has started and has sent updates.
            Thread.Sleep(500);

            TestState.OnUiThread(TagHelper.Instance.CancelTagging);
            int updatesAtCancel = updates;
            // Nine seconds spans the rest of the clip, so any update, upload or finish event would
            // have arrived by now.
            Thread.Sleep(9000);
            TagHelper.Instance.RecordingUpdateEvent = null;

            Assert.True(updatesAtCancel > 0);
            Assert.Equal(updatesAtCancel, updates);

            Assert.Equal(new[] { TaggingStatus.Recording, TaggingStatus.Idle }, statuses);
            // No clip reached the server, and neither completion handler ran.
            Assert.Equal(0, server.RecognitionCount);
            Assert.False(finished.WaitOne(0));
        }
    }
}
