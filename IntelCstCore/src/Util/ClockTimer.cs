/*
 * Factories build timers labelled with a source and a timer name, optionally with an async
 * callback. Each timer starts for a duration, can be cancelled, and reports completion.
 */
using System;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Util
{
    internal interface IClockTimerFactory
    {
        IClockTimer CreateClockTimer(string source, string timerName);

        IClockTimer CreateClockTimer(string source, string timerName, Func<Task> whenElapsed);
    }

    internal interface IClockTimer
    {
        bool Completed { get; }

        Task Start(int duration);

        Task Cancel();

    }
}
