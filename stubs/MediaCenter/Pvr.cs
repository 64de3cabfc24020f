// Stand-in for the media centre's recorder (Microsoft.MediaCenter.Pvr): requests become scheduled
// recordings in memory; nothing is ever captured.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.Store;

namespace Microsoft.MediaCenter.Pvr
{
    /// <summary>
    /// Scheduler stores each request it makes in its own ObjectStore, and a manual request also
    /// builds its own Program, ScheduleEntry and ProgramContent, which the new RequestedProgram
    /// joins. NeedToSchedule makes a single Recording in the Scheduled state and adds it to
    /// Util.DefaultObjectStore. Cancel only marks the request Complete, which makes WillRecord
    /// false, and StopRecording only sets the state to Completed. The entry and source arguments of
    /// the request methods and the scheduler given to UpdateAndSchedule are not used.
    /// </summary>
    public enum RecordingState { Initializing, Scheduled, Recording, Completed }

    public enum ScheduleConflictSource { Guide }

    public class Request : StoredObject
    {
        internal Request(Channel channel, bool isRecurring) { Channel = channel; IsRecurring = isRecurring; }

        public Channel Channel { get; private set; }
        public bool IsRecurring { get; private set; }
        public bool Complete { get; private set; }

        public void UpdateAndSchedule(Action change, Scheduler scheduler)
        {
            change();
            Update();
        }

        public void Cancel(bool cancelRecordings) { Complete = true; }
    }

    public class ManualRequest : Request
    {
        internal ManualRequest(Channel channel, bool isRecurring, ProgramContent content) : base(channel, isRecurring)
        {
            RequestedProgram = new RequestedProgram(this, content);
        }

        public RequestedProgram RequestedProgram { get; private set; }
    }

    public class RequestedProgram : StoredObject
    {
        internal RequestedProgram(Request request, ProgramContent content)
        {
            Request = request;
            Content = content;
            content.RequestedPrograms.Add(this);
        }

        public Request Request { get; private set; }
        public ProgramContent Content { get; private set; }
        public bool WillRecord { get { return ScheduledRecording != null && !Request.Complete; } }
        public Recording ScheduledRecording { get; private set; }

        /// <summary>Makes the scheduled recording of this programme.</summary>
        public void NeedToSchedule()
        {
            if (ScheduledRecording != null) return;
            ScheduledRecording = new Recording(this);
            Util.DefaultObjectStore.Add(ScheduledRecording);
        }

        public void Cancel(bool cancelRecordings, bool cancelRequest) { Request.Cancel(cancelRecordings); }
    }

    public class RequestedPrograms
    {
        public RequestedProgram FindOrCreate(Request request, ProgramContent content)
        {
            return content.RequestedPrograms.FirstOrDefault(p => p.Request == request) ?? new RequestedProgram(request, content);
        }
    }

    public class Recording : StoredObject
    {
        internal Recording(RequestedProgram requestedProgram)
        {
            RequestedProgram = requestedProgram;
            State = RecordingState.Scheduled;
        }

        public RequestedProgram RequestedProgram { get; private set; }
        public Request Request { get { return RequestedProgram.Request; } }
        public Channel Channel { get { return Request.Channel; } }
        public ScheduleEntry ScheduleEntry { get { return RequestedProgram.Content.ScheduleEntry; } }
        public RecordingState State { get; internal set; }
    }

    public class Recordings : StoredObjects<Recording>
    {
        public Recordings(ObjectStore store) : base(store) { }
        internal Recordings(Func<IEnumerable<Recording>> source) : base(source) { }

        /// <summary>The stand-in keeps no tags, so every recording qualifies.</summary>
        public IEnumerable<Recording> HavingNoTags() { return this.ToList(); }
    }

    public class Scheduler : IDisposable
    {
        private readonly ObjectStore _store;
        private readonly RequestedPrograms _requested = new RequestedPrograms();

        public Scheduler(ObjectStore store, ScheduleConflictSource source) { _store = store; }

        public RequestedPrograms RequestedPrograms { get { return _requested; } }

        public Request CreateOneTimeRequest(ScheduleEntry entry, Channel channel) { return Stored(new Request(channel, false)); }
        public Request CreateSeriesRequest(ScheduleEntry entry, Channel channel) { return Stored(new Request(channel, true)); }
        public Request CreateSeriesRequest(RequestedProgram from, ScheduleEntry entry, Channel channel) { return Stored(new Request(channel, true)); }

        /// <summary>A manual request gets a programme and schedule entry of its own, on no service.</summary>
        public ManualRequest CreateManualRequest(DateTime startTime, TimeSpan duration, Channel channel, string title, string description,
            string episodeTitle, string language, int lcid, bool isRecurring)
        {
            Program program = new Program { Title = title, Description = description };
            _store.Add(program);
            ScheduleEntry entry = new ScheduleEntry(program, null, startTime, duration, 1, 1);
            _store.Add(entry);
            ProgramContent content = new ProgramContents(_store).FindOrCreate(entry);
            return Stored(new ManualRequest(channel, isRecurring, content));
        }

        private T Stored<T>(T request) where T : Request { _store.Add(request); return request; }

        public void Dispose() { }
    }

    public class PvrServiceSession : IDisposable
    {
        public void StopRecording(Recording recording) { recording.State = RecordingState.Completed; }
        public void Dispose() { }
    }
}
