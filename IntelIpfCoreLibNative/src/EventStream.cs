/*
 * Wraps an unbounded channel of IpfData for one event type and participant name within a session,
 * and registers itself with EventRouter for that session when built. The internal TryWrite and
 * TryComplete feed and finish the channel, while consumers read it through Reader(). Close
 * completes the channel and then, only while Connection reports an active IPF connection,
 * unregisters the native event through Wrapper using EventRouter's callback pointer and this
 * stream's context. Dispose runs Close once, guarded by a flag.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Channels;

namespace Intel.Ipf.CoreLib.Native {
    public class EventStream : IEventStream, IDisposable {
        internal readonly uint eventType;
        internal readonly string participantName;
        internal CoreLib.Native.Session session;
        /// <summary>
        /// Passed to the native unregister call together with EventRouter.CallbackPtr and added to
        /// every log scope; the constructor does not set it, so it keeps its default of zero until
        /// assigned.
        /// </summary>
        internal ulong context;

        private readonly Channel<IpfData> events;
        private readonly ILogger? logger;

        private bool disposedValue;
        public bool IsDisposed { get { return disposedValue; } }


        private EventStream() { }

        internal EventStream(ILoggerFactory logFactory, Session session, uint eventType, string participantName) {
            logger = logFactory.CreateLogger<EventStream>();
            this.session = session;
            this.eventType = eventType;
            this.participantName = participantName;
            // SingleWriter lets the channel assume one producer at a time, so TryWrite must not be
            // called concurrently; being unbounded, writes never wait for space.
            this.events = Channel.CreateUnbounded<IpfData>(new UnboundedChannelOptions { SingleWriter = true });
            // Registration comes last so the stream is fully initialised before anything else can
            // reach it.
            EventRouter.RegisterEventStream(session, this);
        }

        /// <summary>
        /// Every call returns the same reader, so with several consumers each item goes to only one
        /// of them.
        /// </summary>
        public ChannelReader<IpfData> Reader() {
            using var loggerScope = logger?.BeginScope(
                new Dictionary<string, object>() {
                    ["Method"] = nameof(Reader),
                    ["EventType"] = eventType,
                    ["ParticipantName"] = participantName,
                    ["Context"] = context,
                    ["Session"] = session,
                });
            logger?.LogTrace("Called {0}()", nameof(Reader));
            return events.Reader;
        }

        internal bool TryWrite(IpfData item) {
            using var loggerScope = logger?.BeginScope(
                new Dictionary<string, object>() {
                    ["Method"] = nameof(TryWrite),
                    ["EventType"] = eventType,
                    ["ParticipantName"] = participantName,
                    ["Context"] = context,
                    ["Session"] = session,
                });
            logger?.LogTrace("Called {0}({1})", nameof(TryWrite), item);
            // On an unbounded channel this returns false only once the writer has been completed,
            // so late items after Close are dropped.
            return events.Writer.TryWrite(item);
        }

        internal bool TryComplete(Exception? error = null) {
            using var loggerScope = logger?.BeginScope(
                new Dictionary<string, object>() {
                    ["Method"] = nameof(TryComplete),
                    ["EventType"] = eventType,
                    ["ParticipantName"] = participantName,
                    ["Context"] = context,
                    ["Session"] = session,
                });
            // Returns false if the channel was already completed, which makes repeated Close or
            // Dispose calls harmless here; a non-null error faults the reader's Completion with
            // it.
            bool ret = this.events.Writer.TryComplete(error);
            // Plain successful completion is traced; a supplied error or an already completed
            // channel is logged at debug level.
            if (error == null && ret) {
                logger?.LogTrace("Called {0}(null), returned true", nameof(TryComplete));
            } else {
                logger?.LogDebug("Called {0}({1}), returned {2}", nameof(TryComplete), error, ret);
            }
            return ret;
        }

        public void Close(Exception? error = null) {
            using var loggerScope = logger?.BeginScope(
                new Dictionary<string, object>() {
                    ["Method"] = nameof(Close),
                    ["EventType"] = eventType,
                    ["ParticipantName"] = participantName,
                    ["Context"] = context,
                    ["Session"] = session,
                });
            // Completing first ends reader loops even when the native unregistration below is
            // skipped or fails.
            TryComplete(error);
            // Skip IPF Client native function call if IPF Connection is not available
            if (Connection._IpfConnectionActive) {
                logger?.LogTrace("Running Wrapper.IpfCore_SessionUnregisterEvent()...");
                var ret = Wrapper.IpfCore_SessionUnregisterEvent(this.session.SessionId, eventType, participantName, EventRouter.CallbackPtr, context);
                // A non-zero native result is only logged; Close does not throw for it.
                if (ret != 0ul) {
                    logger?.LogDebug("Wrapper.IpfCore_SessionUnregisterEvent() returned {0}", ret);
                }
            } else {
                logger?.LogTrace("Wrapper.IpfCore_SessionUnregisterEvent() skipped because IPF connection was down");
            }
        }

        public void Dispose() {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false only the flag is set; Close can also be called directly and still
        /// runs again on the first Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    using var loggerScope = logger?.BeginScope(
                        new Dictionary<string, object>() {
                            ["Method"] = nameof(Dispose),
                            ["EventType"] = eventType,
                            ["ParticipantName"] = participantName,
                            ["Context"] = context,
                            ["Session"] = session,
                        });
                    logger?.LogTrace("Starting {0}()", nameof(Dispose));
                    Close(null);
                    logger?.LogTrace("Ended {0}()", nameof(Dispose));
                }

                disposedValue = true;
            }
        }
    }
}
