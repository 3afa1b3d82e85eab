using Intel.Cst.Core.Feature.Components;
using Microsoft.Extensions.Hosting;

namespace Intel.Cst.Core.Feature;

/// <summary>
/// Common base of the features: a hosted service whose state changes are pushed to the
/// subscribed observers (the feature capability aggregator) as copies.
/// </summary>
internal abstract class BaseFeature : BackgroundService, IObservable<IFeatureState>
{
    private readonly List<IObserver<IFeatureState>> observers = new();

    protected abstract IFeatureState CurrentState { get; }

    public IDisposable Subscribe(IObserver<IFeatureState> observer)
    {
        lock (observers)
        {
            observers.Add(observer);
        }
        return new Unsubscriber(observers, observer);
    }

    /// <summary>
    /// Reports the initial state before the feature starts, so every feature has a state even if
    /// it never reports one itself.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        await ReportFeatureStateChanged();
        await base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Sends a copy of the current state to every observer.
    /// </summary>
    protected Task ReportFeatureStateChanged()
    {
        IFeatureState state = CurrentState.GetCopy();
        IObserver<IFeatureState>[] targets;
        lock (observers)
        {
            targets = observers.ToArray();
        }
        foreach (var observer in targets)
        {
            observer.OnNext(state);
        }
        return Task.CompletedTask;
    }

    private sealed class Unsubscriber(List<IObserver<IFeatureState>> observers, IObserver<IFeatureState> observer) : IDisposable
    {
        public void Dispose()
        {
            lock (observers)
            {
                observers.Remove(observer);
            }
        }
    }
}
