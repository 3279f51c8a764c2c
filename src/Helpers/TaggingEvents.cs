/*
 * Declares the status values and the argument and delegate types through which TagHelper reports a
 * tagging run. The status events carry the stage; recording updates carry elapsed time and volume
 * for animation. A run ends either complete, after matching, or incomplete, after a failed upload,
 * and each outcome's flags tell RecordTagOverlay which message to show and which stage to retry.
 * All fields are readonly and set only by the constructors.
 */
using System;
using IxbeTor.VO;

namespace IxbeTor.Helpers
{
    /// <summary>
    /// TagHelper raises Idle, Recording, Uploading and Matching; RecordTagOverlay stops its
    /// animation updates on Complete.
    /// </summary>
    public enum TaggingStatus
    {
        Idle,
        Recording,
        Uploading,
        Matching,
        Complete
    }

    #region RecordingUpdate Event
    public class RecordingUpdateEventArgs : EventArgs
    {
        public readonly TimeSpan TimeElapsed;
        /// <summary>
        /// TagHelper's peak-based volume, from 0.5 for silence up to 1.5 at full scale.
        /// </summary>
        public readonly double Volume;

        public RecordingUpdateEventArgs( TimeSpan timeElapsed, double volume )
        {
            TimeElapsed = timeElapsed;
            Volume = volume;
        }
    }

    public delegate void RecordingUpdateEventHandler( object sender, RecordingUpdateEventArgs e );
    #endregion

    #region TaggingStatus Event
    public class TaggingStatusEventArgs : EventArgs
    {
        public readonly TaggingStatus Status;

        public TaggingStatusEventArgs( TaggingStatus status )
        {
            Status = status;
        }
    }

    public delegate void TaggingStatusEventHandler( object sender, TaggingStatusEventArgs e );
    #endregion

    #region TaggingComplete Event
    public class TaggingCompleteEventArgs : EventArgs
    {
        public readonly bool MatchSuccessful;
        public readonly bool MatchError;
        public readonly bool OrbitError;
        /// <summary>
        /// The service error code, 0 when the service reported none.
        /// </summary>
        public readonly int OrbitErrorCode;

        /// <summary>
        /// Null unless MatchSuccessful is set.
        /// </summary>
        public readonly TagVO Tag;
        public readonly bool InGracePeriod = false;

        public TaggingCompleteEventArgs( bool matchSuccessful, bool matchError, bool orbitError, int orbitErrorCode, TagVO tag, bool inGracePeriod )
        {
            MatchSuccessful = matchSuccessful;
            MatchError = matchError;
            OrbitError = orbitError;
            OrbitErrorCode = orbitErrorCode;
            Tag = tag;
            InGracePeriod = inGracePeriod;
        }
    }

    public delegate void TaggingCompleteEventHandler( object sender, TaggingCompleteEventArgs e );
    #endregion

    #region TaggingIncomplete Event
    public class TaggingIncompleteEventArgs : EventArgs
    {
        /// <summary>
        /// TagHelper sets at most one of these flags; all false with code 0 means the upload itself
        /// failed.
        /// </summary>
        public readonly bool CreditError;
        public readonly bool AudioError;
        public readonly bool OtherOrbitError;
        /// <summary>
        /// 0 when the upload failed before the service returned a code.
        /// </summary>
        public readonly int OrbitErrorCode;

        public TaggingIncompleteEventArgs( bool creditError, bool audioError, bool otherOrbitError, int orbitErrorCode )
        {
            CreditError = creditError;
            AudioError = audioError;
            OtherOrbitError = otherOrbitError;
            OrbitErrorCode = orbitErrorCode;
        }
    }

    public delegate void TaggingIncompleteEventHandler( object sender, TaggingIncompleteEventArgs e );
    #endregion
}
