/*
 * Timer diagnostics for the debug transport: both messages carry the reporting source and the
 * timer name, a start adds its duration, and a stop says whether the timer was interrupted.
 */
namespace Intel.Cst.Ipc
{
    abstract class DebugMessage : BaseMessage
    {
        public string Source { get; private set; }
        public string Timer { get; private set; }

        public DebugMessage(string source, string timer)
        {
            Source = source;
            Timer = timer;
        }
    }

    class TimerStartMessage : DebugMessage
    {
        public int Duration { get; private set; }

        public TimerStartMessage(string source, string timer, int duration) : base(source, timer)
        {
            Duration = duration;
        }
    }

    class TimerStopMessage : DebugMessage
    {
        public bool Interrupted { get; private set; }

        public TimerStopMessage(string source, string timer, bool interrupted) : base(source, timer)
        {
            Interrupted = interrupted;
        }
    }
}
