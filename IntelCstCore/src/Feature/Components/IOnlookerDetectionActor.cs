using System;
using System.Threading;
using System.Threading.Tasks;

namespace Intel.Cst.Core.Feature.Components
{
    #region INTERFACES

    /// <summary>
    /// Interface to cause the OnlookerDetection to enable onlooker detection (or disable it),
    /// as well as to indicate whether it's view of OnlookerActive has changed
    /// </summary>
    internal interface IOnlookerDetectionActor
    {
        /// <summary>
        /// The options are read through a delegate, so the actor can see option changes made after
        /// it starts.
        /// </summary>
        Func<OnlookerDetectionFeature.Options> OptionsProvider { set; }
        CancellationToken ShutdownToken { set; }
        event EventHandler<bool> OnOnlookerActiveChange;
        event EventHandler<bool> OnSnoozeActiveChange;

        Task StartOnlookerDetection(OnlookerDetectionFeature.Options options, CancellationToken stoppingToken);
        Task StopOnlookerDetection();
        /// <summary>
        /// This overload stops after a delay given by stopDelay, where the plain overload stops at
        /// once.
        /// </summary>
        Task StopOnlookerDetection(int stopDelay);

        /// <summary>
        /// A snooze lasts for snoozeTime; StopSnooze ends it early.
        /// </summary>
        Task StartSnooze(int snoozeTime);
        Task StopSnooze();
    }

    #endregion INTERFACES
}
