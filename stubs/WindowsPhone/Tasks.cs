// Stand-in for Microsoft.Phone.Tasks: launchers and choosers record themselves in PhoneHost.Launched; a chooser's result comes from PhoneHost.ChooserAnswers.
using System;
using System.IO;
using System.Windows;

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }

    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs() { }
        public TaskEventArgs(TaskResult taskResult) { TaskResult = taskResult; }
        public TaskResult TaskResult { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>The photo a PhotoChooserTask returns. The host builds one (TaskResult.OK, ChosenPhoto) and queues it in PhoneHost.ChooserAnswers.</summary>
    public class PhotoResult : TaskEventArgs
    {
        public PhotoResult() { }
        public PhotoResult(TaskResult taskResult) : base(taskResult) { }
        public Stream ChosenPhoto { get; set; }
    }

    public abstract class ChooserBase<TTaskEventArgs> where TTaskEventArgs : TaskEventArgs
    {
        public event EventHandler<TTaskEventArgs> Completed;

        /// <summary>Records the chooser and raises Completed on the UI queue with the next queued answer (or a cancel).</summary>
        public virtual void Show()
        {
            PhoneHost.RecordLaunch(this);
            var answer = PhoneHost.NextChooserAnswer<TTaskEventArgs>() ?? Cancelled();
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var h = Completed;
                if (h != null) h(this, answer);
            });
        }

        internal abstract TTaskEventArgs Cancelled();
    }

    public sealed class PhotoChooserTask : ChooserBase<PhotoResult>
    {
        public bool ShowCamera { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        internal override PhotoResult Cancelled() { return new PhotoResult(TaskResult.Cancel); }
    }

    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }
        public void Show()
        {
            if (Uri == null) throw new InvalidOperationException("Uri is not set.");
            PhoneHost.RecordLaunch(this);
        }
        public override string ToString() { return "WebBrowserTask " + Uri; }
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public void Show() { PhoneHost.RecordLaunch(this); }
        public override string ToString() { return "EmailComposeTask to " + To + ": " + Subject; }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show() { PhoneHost.RecordLaunch(this); }
    }

    public enum MediaLocationType { None, Install, Data }

    [Flags]
    public enum MediaPlaybackControls { None = 0, Pause = 1, Stop = 2, Seek = 4, Skip = 8, FastForward = 16, Rewind = 32, All = 63 }

    public enum MediaPlayerOrientation { Landscape, Portrait }

    public sealed class MediaPlayerLauncher
    {
        public MediaPlayerLauncher() { Controls = MediaPlaybackControls.All; }
        public Uri Media { get; set; }
        public MediaLocationType Location { get; set; }
        public MediaPlaybackControls Controls { get; set; }
        public MediaPlayerOrientation Orientation { get; set; }
        public void Show()
        {
            if (Media == null) throw new InvalidOperationException("Media is not set.");
            PhoneHost.RecordLaunch(this);
        }
        public override string ToString() { return "MediaPlayerLauncher " + Media; }
    }
}
