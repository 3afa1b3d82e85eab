/*
 * Combines presence levels reported by several features, keyed by their Type, into one policy
 * level, and sends a PolicyPresenceEvent when that level changes. Human presence output arrives
 * through the optional handler under the HumanPresenceEventSource type key. Other features call
 * HandlePolicyPresenceChange directly. The combined value is the highest non-null level, but any
 * Invalid entry forces the result to 0.
 */
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.EventSource.Base;
using Intel.Cst.Core.SensorEvent;
using System.Collections.Concurrent;

namespace Intel.Cst.Core.EventSource.Composite;

class PolicyPresenceEventSource : BaseEventSource<PolicyPresenceEvent>, IPolicyPresenceAggregator
{
    /// <summary>
    /// Holds the enum's default value until the first aggregation changes it.
    /// </summary>
    private HumanPresenceEvent.PresenceLevel currentPolicyLevel;
    private readonly ConcurrentDictionary<Type, HumanPresenceEvent.PresenceLevel?> presenceMap =
        new ConcurrentDictionary<Type, HumanPresenceEvent.PresenceLevel?>();
    private readonly IOptionalEventSource<HumanPresenceEvent> humanPresenceEventSource;

    protected override Func<CancellationToken, Task<PolicyPresenceEvent?>> CurrentStatusLambda => GetCurrentStatus;

    public PolicyPresenceEventSource(ILoggerFactory loggerFactory, IOptionalEventSource<HumanPresenceEvent> humanPresenceEventSource) : base(
        loggerFactory)
    {
        this.humanPresenceEventSource = humanPresenceEventSource;
        // Seeding Invalid keeps the combined level at 0 until human presence first reports a
        // non-Invalid level.
        this.presenceMap[typeof(HumanPresenceEventSource)] = HumanPresenceEvent.PresenceLevel.Invalid;
    }

    public Task<PolicyPresenceEvent?> GetCurrentStatus(
            CancellationToken stoppingToken = default(CancellationToken))
    {
        return Task.FromResult((PolicyPresenceEvent?)new PolicyPresenceEvent(currentPolicyLevel));
    }

    protected override async Task RegisterCallbacks(CallbackContainer newCallbackContainer)
    {
        await humanPresenceEventSource.RegisterOptionalEventHandler(HandleHumanPresenceChange);
    }

    protected override void ReleaseCallbacks()
    {
        humanPresenceEventSource.UnregisterOptionalEventHandler(HandleHumanPresenceChange).ReportTaskFault(
            logger,
            $"{nameof(PolicyPresenceEventSource)}.{nameof(ReleaseCallbacks)}()",
            "Unregistering human presence event source failed!");
    }

    public async Task HandlePolicyPresenceChange(Type sourceFeature,
        HumanPresenceEvent.PresenceLevel? newPresenceLevel, CancellationToken stoppingToken)
    {
        logger.LogTrace($"{nameof(PolicyPresenceEventSource)}.{nameof(HandlePolicyPresenceChange)}" +
            $"({sourceFeature}, {newPresenceLevel}) started.");
        // A repeated value returns early without recomputing. A null value is stored but skipped
        // during aggregation, so a feature can withdraw its level by sending null.
        if (!this.presenceMap.ContainsKey(sourceFeature) ||
            this.presenceMap[sourceFeature] != newPresenceLevel)
        {

            this.presenceMap[sourceFeature] = newPresenceLevel;

            HumanPresenceEvent.PresenceLevel combinedPresence;

            try
            {
                combinedPresence = await Task.Run(() =>
                {
                    // Example: values {null, 2, 3} give 3. {3, Invalid} or {Invalid, 3} give 0,
                    // because meeting Invalid resets to 0 and stops the loop.
                    int maxPresence = 0;
                    foreach (var item in this.presenceMap.Values)
                    {
                        if (item != null)
                        {
                            if (item == HumanPresenceEvent.PresenceLevel.Invalid)
                            {
                                maxPresence = 0;
                                break;
                            }

                            maxPresence = Math.Max(maxPresence, (int)item);
                        }
                    }
                    return (HumanPresenceEvent.PresenceLevel)maxPresence;
                }
                );
            }
            catch (Exception e)
            {
                this.logger.LogError($"Unable to determine policy status due to exception {e}!");
                // A failed computation yields Invalid, which still goes through the change check
                // below.
                combinedPresence = HumanPresenceEvent.PresenceLevel.Invalid;
            }

            // Only a changed combined level is published; a stored input that changes nothing
            // sends no event.
            if (this.currentPolicyLevel != combinedPresence)
            {
                this.currentPolicyLevel = combinedPresence;
                SendEvent(new PolicyPresenceEvent(this.currentPolicyLevel));
            }
        }
    }

    private async void HandleHumanPresenceChange(object? sender, HumanPresenceEvent presenceEvent)
    {
        // Uses the same type key the constructor seeded.
        await this.HandlePolicyPresenceChange(typeof(HumanPresenceEventSource), presenceEvent.CombinedPresence, default(CancellationToken));
    }
}
