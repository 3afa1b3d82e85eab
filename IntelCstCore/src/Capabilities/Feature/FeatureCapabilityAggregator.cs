/*
 * Keeps the latest state of each feature and serves it as FeatureCapability values. Providers push
 * states into OnNext, which only queues them on an unbounded channel. The background ExecuteAsync
 * loop reads them one at a time. HandleFeatureStateChange stores the first state per feature. For
 * later states it compares the reflected primary and extended status properties, then replaces the
 * stored state and sends one event for each kind that changed. Queries, including the two command
 * handlers registered in the constructor, convert stored states to capabilities on demand.
 * Disposing ends all provider subscriptions before the service stops.
 */
using Intel.Cst.Client;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Aggregator;
using Intel.Cst.Core.Bus;
using Intel.Cst.Core.Feature.Components;
using Intel.Cst.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using Intel.Cst.Core.ActionHandler;

namespace Intel.Cst.Core.Capabilities.Feature;

using FeatureCache = IDictionary<FeatureType, FeatureCapability>;

/// <summary>
/// This class converts all feature states to feature capabilities and aggregates them
/// in a dictionary, indexed by feature type.
/// </summary>
internal class FeatureCapabilityAggregator : BackgroundService, IAggregator<IFeatureState, FeatureCache, FeatureCapability>, IObserver<IFeatureState>
{
    private readonly ILogger<FeatureCapabilityAggregator> logger;
    private readonly IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler;
    /// <summary>
    /// MonitorTask is the only reader; OnNext may write from any provider's thread.
    /// </summary>
    private readonly Channel<IFeatureState> updateChannel;
    /// <summary>
    /// Holds the first state received for a feature as given, and later states only as returned by
    /// GetCopy when a tracked property changed.
    /// </summary>
    private readonly IDictionary<FeatureType, IFeatureState> featuresSnapshot = new ConcurrentDictionary<FeatureType, IFeatureState>();
    private readonly ConcurrentBag<IDisposable> unsubscribers = new();  // thread safe container

    /// <summary>
    /// Makes enumerate-and-clear in Unsubscribe atomic against a concurrent Subscribe, which the
    /// bag alone can't do; without it a subscription added in between would be cleared without
    /// being disposed.
    /// </summary>
    private readonly object unsubscriberLock = new();

    /// <summary>
    /// Locker to ensure that even if multiple providers sent the updates
    /// at the same time, it is guaranteed that they will be processed sequentially
    /// </summary>
    private readonly SemaphoreSlim featuresSnapshotLocker = new(1, 1);

    public FeatureCapabilityAggregator(
        ILogger<FeatureCapabilityAggregator> logger,
        IExecuteCommandHandler executeCommandHandler,
        IActionHandler<SendSubscribedEventAction> sendSubscribedEventActionHandler,
        IEnumerable<IObservable<IFeatureState>> observables)
    {
        // Created before the providers are subscribed below, so an OnNext raised during a
        // Subscribe call already has a channel to write to.
        updateChannel = Channel.CreateUnbounded<IFeatureState>(new()
        {
                SingleReader = true
        });

        this.logger = logger;
        this.sendSubscribedEventActionHandler = sendSubscribedEventActionHandler;

        foreach (var observable in observables)
        {
            Subscribe(observable);
        }

        // Each handler gets the requester name and an input object; the first needs a feature
        // type, the second ignores its input.
        executeCommandHandler.RegisterHandler("get_value FEATURE_CAPABILITY", HandleGetFeatureCapability);
        executeCommandHandler.RegisterHandler("get_value ALL_FEATURE_CAPABILITIES", HandleGetAllFeatureCapabilities);
    }

    #region IObserver

    public void Subscribe(IObservable<IFeatureState> provider)
    {
        logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(Subscribe)}() Subscribing to FeatureCapability provider");

        lock (unsubscriberLock)
        {
            unsubscribers.Add(provider.Subscribe(this));
        }
    }

    /// <summary>
    /// Unsubscribe from all providers.
    /// </summary>
    public void Unsubscribe()
    {
        logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(Unsubscribe)}() Unsubscribing from FeatureCapability provider");

        lock (unsubscriberLock)
        {
            foreach (IDisposable unsubscriber in unsubscribers)
            {
                unsubscriber.Dispose();
            }

            unsubscribers.Clear();
        }
    }

    /// <summary>
    /// Completion and errors from providers are ignored; the aggregator keeps the last state it
    /// stored.
    /// </summary>
    public void OnCompleted() { }

    public void OnError(Exception error) { }

    public void OnNext(IFeatureState newFeatureState)
    {
        // States are never processed here, only queued; the write only fails after ExecuteAsync
        // has completed the writer, because an unbounded channel has no capacity limit.
        if (!updateChannel.Writer.TryWrite(newFeatureState))
        {
            logger.LogError($"{nameof(FeatureCapabilityAggregator)}.{nameof(OnNext)}() Unable to queue capability state change for feature {newFeatureState.SourceFeatureType}");
        }
        else
        {
            logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(OnNext)}() Queued capability state change for feature {newFeatureState.SourceFeatureType}");
        }
    }

    #endregion

    #region IAggregator
    public Task<FeatureCache> GetAllElements(CancellationToken stoppingToken)
    {
        // Reads the ConcurrentDictionary without featuresSnapshotLocker; its enumerator tolerates
        // concurrent updates, so the result need not reflect a single moment.
        FeatureCache allFeatureCapabilities = new Dictionary<FeatureType, FeatureCapability>();

        foreach (var (featureType, featureState) in featuresSnapshot)
        {
            // A state that can't be converted, for example one without exactly one primary status
            // property, is left out and only traced, so one bad state doesn't fail the whole
            // query.
            try
            {
                var featureCapability = GetFeatureCapabilityFromFeatureState(featureType, featureState);
                allFeatureCapabilities.Add(featureType, featureCapability);
                logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(GetAllElements)}() Returning capability for {featureType}.");
            }
            catch (Exception ex)
            {
                logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(GetAllElements)}() Exception occured when looking for {featureType} feature state: {ex}");
            }
        }

        return Task.FromResult(allFeatureCapabilities);
    }

    public Task<FeatureCapability> GetElementFromCollection(string key, CancellationToken stoppingToken)
    {
        // Enum.TryParse also accepts numeric strings, so a number parses even if it names no
        // defined member, and name matching is case-sensitive.
        if (!Enum.TryParse(key, out FeatureType possibleFeatureType))
        {
            throw new ArgumentException("Feature not found!", key);
        }
        logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(GetElementFromCollection)}() Returning feature capability for {possibleFeatureType}.");
        // The indexer throws KeyNotFoundException when no state for this feature has been received
        // yet.
        return Task.FromResult(GetFeatureCapabilityFromFeatureState(possibleFeatureType, featuresSnapshot[possibleFeatureType]));
    }

    /// <summary>
    /// This handles the particular request to get the cached feature capability from cache.
    /// See <see cref="IAggregator{T, U, V}.GetElementFromCollection"/> for details.
    /// </summary>
    /// <param name="requestorUsername">The username of the user requesting this</param>
    /// <param name="featureTypeVal">The feature whose capability to get.</param>
    /// <returns>The requested feature capability.</returns>
    private async Task<object?> HandleGetFeatureCapability(string requestorUsername, object? featureTypeVal)
    {
        if (featureTypeVal is null)
        {
            throw new ArgumentException("Feature type may not be null!", nameof(featureTypeVal));
        }
        // Calling ToString lets the input be a boxed FeatureType or its name as a string. The
        // parsed value is turned back into its name because GetElementFromCollection takes a
        // string key.
        if (!Enum.TryParse(featureTypeVal.ToString(), out FeatureType featureType))
        {
            throw new ArgumentException("Invalid feature type!", nameof(featureTypeVal));
        }

        var capability = await GetElementFromCollection(Convert.ToString(featureType)!, CancellationToken.None);
        logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(HandleGetFeatureCapability)}() Obtained capability for {featureType}");
        return capability;
    }

    /// <summary>
    /// This handles the particular request to get all cached feature capabilities. 
    /// See <see cref="IAggregator{T, U, V}.GetAllElements(CancellationToken)"/> for details.
    /// </summary>
    /// <param name="requestorUsername">The username of the user requesting this</param>
    /// <param name="inputObject">Ignored for this handler because it doesn't need extra params.</param>
    /// <returns>The requested feature capability.</returns>
    private async Task<object?> HandleGetAllFeatureCapabilities(string requestorUsername, object? inputObject)
    {
        var capabilities = await GetAllElements(CancellationToken.None);
        logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(HandleGetAllFeatureCapabilities)}() Obtained all capabilities.");
        return capabilities;
    }

    private async Task HandleFeatureStateChange(IFeatureState newFeatureState, CancellationToken stoppingToken)
    {
        // The wait sits outside the try so a cancelled wait never reaches the finally and releases
        // a semaphore it never took.
        await featuresSnapshotLocker.WaitAsync(stoppingToken);
        try
        {
            // The first state for a feature is stored without comparing or notifying, so
            // subscribers get no event for it.
            if (!featuresSnapshot.TryGetValue(newFeatureState.SourceFeatureType, out var currentFeatureState))
            {
                logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(HandleFeatureStateChange)}() Received initial state for {newFeatureState.SourceFeatureType}");
                featuresSnapshot.Add(newFeatureState.SourceFeatureType, newFeatureState);
                return;
            }

            logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(HandleFeatureStateChange)}() Feature change requested for {newFeatureState.SourceFeatureType}");

            // Both checks run before the snapshot is replaced, since each compares against the
            // stored state.
            var primaryFeatureCapabilityChanged = CapabilityChanged(FeatureCapabilityType.Primary, currentFeatureState, newFeatureState);
            var extendedStatusChanged = CapabilityChanged(FeatureCapabilityType.Extended, currentFeatureState, newFeatureState);

            // A new state whose only differences are in untracked properties is dropped and the
            // older state stays stored.
            if (primaryFeatureCapabilityChanged || extendedStatusChanged)
            {
                featuresSnapshot[newFeatureState.SourceFeatureType] = newFeatureState.GetCopy();
            }

            // Primary and extended changes send separate events, so one update can produce two
            // notifications, primary first.
            if (primaryFeatureCapabilityChanged)
            {
                logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(HandleFeatureStateChange)}() Primary features changed for {newFeatureState.SourceFeatureType}.");
                await NotifyFeatureCapabilityChange(newFeatureState.SourceFeatureType,
                    EventType.PrimaryFeatureCapabilityUpdate, stoppingToken);
            }

            if (extendedStatusChanged)
            {
                logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(HandleFeatureStateChange)}() Extended features changed for {newFeatureState.SourceFeatureType}.");
                await NotifyFeatureCapabilityChange(newFeatureState.SourceFeatureType,
                    EventType.ExtendedFeatureCapabilityUpdate, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(FeatureCapabilityAggregator)}.{nameof(HandleFeatureStateChange)}(), Unable to process feature change due to exception {e}!");
        }
        finally
        {
            featuresSnapshotLocker.Release();
        }
    }

    private async Task NotifyFeatureCapabilityChange(FeatureType featureType, EventType capabilityChangeType, CancellationToken stoppingToken)
    {
        logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(NotifyFeatureCapabilityChange)}() Sending {capabilityChangeType} notification for {featureType}.");
        try
        {
            // GetType() names this aggregator's runtime type as the source of the event.
            await sendSubscribedEventActionHandler.SendAction(new SendSubscribedEventAction(GetType(), capabilityChangeType,
                featureType), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            logger.LogError($"{nameof(FeatureCapabilityAggregator)}.{nameof(NotifyFeatureCapabilityChange)}(), Unable to notify feature capability change due to exception {e}!");
        }
    }

    private static IEnumerable<PropertyInfo> GetFeaturePropertiesFromFeatureState(FeatureCapabilityType capabilityType, IFeatureState featureState)
    {
        // Any capability type other than Primary selects the extended attribute.
        Type attributeType = capabilityType == FeatureCapabilityType.Primary
            ? typeof(PrimaryStatusMember)
            : typeof(ExtendedStatusMember);

        // GetProperties with no flags returns only public instance properties, and attributes are
        // matched without inheritance.
        return featureState.GetType().GetProperties()
            .Where(property => property.GetCustomAttributes(attributeType, false).Length > 0);
    }

    private bool CapabilityChanged(FeatureCapabilityType capabilityType, IFeatureState currentFeatureState, IFeatureState newFeatureState)
    {
        // Properties come from the stored state's type and are looked up by name on the new state;
        // a property missing there reads as null, so a non-null stored value counts as changed.
        var properties = GetFeaturePropertiesFromFeatureState(capabilityType, currentFeatureState);

        var changed = false;
        foreach (var property in properties)
        {
            try
            {
                var propertyName = property.Name;
                var currentPropertyValue = property.GetValue(currentFeatureState);
                var newPropertyValue = newFeatureState.GetType().GetProperty(propertyName)?.GetValue(newFeatureState);

                // object.Equals compares boxed values by value, for example stored true and new
                // true are equal while stored true and new null differ.
                if (!object.Equals(currentPropertyValue, newPropertyValue))
                {
                    changed = true;
                    break;
                }
            }
            catch (Exception ex)
            {
                logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(CapabilityChanged)}() Exception occured comparing old and new feature states: {ex}");
                // Any reflection failure counts as a change, so the new state gets stored and
                // notified rather than lost.
                return true;
            }
        }

        return changed;
    }

    private FeatureCapability GetFeatureCapabilityFromFeatureState(FeatureType featureType, IFeatureState newFeatureState)
    {
        logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(GetFeatureCapabilityFromFeatureState)}() Obtaining FeatureCapability for {featureType}.");

        // Properties are read once and then filtered separately for the capable flag and for the
        // extended status.
        var properties = newFeatureState.GetType().GetProperties();

        var capable = GetFeatureCapable(newFeatureState, properties);
        var extendedStatus = GetCapabilityExtendedStatus(newFeatureState, properties);

        return new FeatureCapability(capable, extendedStatus);
    }

    private static IDictionary<string, string?> GetCapabilityExtendedStatus(IFeatureState newFeatureState, IEnumerable<PropertyInfo> properties)
    {
        var extendedStatusProperties = properties
            .Where(property => property.GetCustomAttributes(typeof(ExtendedStatusMember), false).Length > 0);

        IDictionary<string, string?> extendedStatus = new Dictionary<string, string?>();
        foreach (var extendedStatusProperty in extendedStatusProperties)
        {
            // Keys are property names; a null property value stays null in the dictionary instead
            // of becoming a string.
            extendedStatus.Add(extendedStatusProperty.Name, extendedStatusProperty.GetValue(newFeatureState)?.ToString());
        }
        return extendedStatus;
    }

    private bool GetFeatureCapable(IFeatureState newFeatureState, IEnumerable<PropertyInfo> properties)
    {
        var primaryStatusProperties = properties
            .Where(property => property.GetCustomAttributes(typeof(PrimaryStatusMember), false).Length > 0).ToList();

        // Exactly one property must carry PrimaryStatusMember; none or several throw, which
        // GetAllElements catches per feature but GetElementFromCollection passes on to its caller.
        if (primaryStatusProperties.Count != 1)
        {
            throw new MemberAccessException($"Unable to get feature capable flag!");
        }

        bool capable = false;
        var overallFeatureCapable = primaryStatusProperties[0].GetValue(newFeatureState);
        if (overallFeatureCapable is not null)
        {
            // The cast expects the property to hold a bool; any other type throws
            // InvalidCastException.
            capable = (bool)overallFeatureCapable;
        }
        else
        {
            logger.LogWarning($"{nameof(FeatureCapabilityAggregator)}.{nameof(GetFeatureCapable)}({newFeatureState.SourceFeatureType}) Feature capability was unpopulated, assuming incapable!");
        }

        return capable;
    }

    #endregion

    /// <summary>
    /// Reads queued feature states and processes them until stopped.
    /// </summary>
    private async Task MonitorTask(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Waits for the next queued state; only this loop reads the channel, which
                // SingleReader relies on.
                var update = await updateChannel.Reader.ReadAsync(stoppingToken);
                await HandleFeatureStateChange(update, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ChannelClosedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop goes on reading.
                logger.LogError($"{nameof(FeatureCapabilityAggregator)}.{nameof(ExecuteAsync)}() Error handling feature state: {ex}");
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogTrace($"{nameof(FeatureCapabilityAggregator)}.{nameof(ExecuteAsync)}() started.");
        try
        {
            await MonitorTask(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Do nothing... shutting down the service.
        }
        catch (Exception ex)
        {
            logger.LogError($"{nameof(FeatureCapabilityAggregator)}.{nameof(ExecuteAsync)}() Error running capability aggregator: {ex}");
        }
        finally
        {
            // Completing the writer makes later OnNext writes fail and be logged, instead of
            // queuing states nothing will read.
            updateChannel.Writer.TryComplete();
        }
    }

    public override void Dispose()
    {
        // Notify providers that it must stop
        Unsubscribe();
        // BackgroundService.Dispose cancels the token given to ExecuteAsync, which ends
        // MonitorTask.
        base.Dispose();
    }
}
