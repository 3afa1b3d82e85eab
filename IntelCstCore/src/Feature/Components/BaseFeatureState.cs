/*
 * Base for feature state objects: each holds an optional logger and an optional observer callback.
 * Subclasses call NotifyOnChange when a tracked value changes; the field name defaults to the
 * calling member.
 */
using Intel.Cst.Client;
using Microsoft.Extensions.Logging;

namespace Intel.Cst.Core.Feature.Components;

public abstract class BaseFeatureState : IFeatureState
{
    protected readonly ILogger? logger;
    private readonly Func<Task>? notifyObservers;

    public abstract FeatureType SourceFeatureType { get; }

    public abstract IFeatureState GetCopy();

    protected BaseFeatureState(ILogger? logger, Func<Task>? notifyObservers)
    {
        this.logger = logger;
        this.notifyObservers = notifyObservers;
    }

    protected void NotifyOnChange([System.Runtime.CompilerServices.CallerMemberName] string field = "")
    {
        // Fire-and-forget: the caller never waits, and only a faulted callback task is logged.
        this.notifyObservers?.Invoke().ContinueWith(ex =>
        {
            logger?.LogError($"{SourceFeatureType}.{nameof(NotifyOnChange)}({field}) Exception: {ex.Exception.Message}");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
