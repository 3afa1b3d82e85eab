/*
 * Lowers the display refresh rate after a delay and restores full rate on demand.
 * StartAdaptiveRefreshRate, under featureTaskLock, starts a background task only when no delay is
 * pending and the feature is not active. That task waits activationDelay on a clock delay, then
 * sends a SetRefreshRateAction and marks the feature active. DisableAdaptiveRefresh clears the
 * flag, cancels any pending delay and waits for the task. It then requests full rate in a finally
 * block, logging failures instead of throwing them. A cancelled timerToken is the "no delay
 * pending" signal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cst.Core.Util;
using Microsoft.Extensions.Logging;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.ActionHandler;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Feature.Components.AdaptiveRefreshRate;

/**
 * The code that actually does the work of the feature, in this case,
 * Changing the graphics adapter refresh rate.
 */

class AdaptiveRefreshRateActor : IAdaptiveRefreshRateActor {
    private readonly ILogger<AdaptiveRefreshRateActor> logger;
    private readonly IClockDelay adaptiveRefreshRateTimer;
    private readonly IActionHandler<SetRefreshRateAction> setRateHandler;
    
    private readonly SemaphoreSlim featureTaskLock = new SemaphoreSlim(1, 1);
    private Task featureTask = Task.CompletedTask;
    private CancellationTokenSource timerToken;
    /// <summary>
    /// Set only after the lowered rate is sent successfully, and cleared at the start of
    /// CancelAdaptiveRefresh.
    /// </summary>
    internal bool FeatureActive { get; private set; }

    public AdaptiveRefreshRateActor (ILogger<AdaptiveRefreshRateActor> logger, IActionHandler<SetRefreshRateAction> setRateHandler, IClockDelayFactory clockDelayFactory)
    {
        this.logger = logger;
        this.setRateHandler = setRateHandler;
        
        timerToken = new CancellationTokenSource();
        // The token is created already cancelled so the first Start call sees no pending delay.
        timerToken.Cancel();
        adaptiveRefreshRateTimer = clockDelayFactory.CreateClockDelay("AdaptiveRefreshRateFeature", "AdaptiveRefreshRateTimer");
    }
    
    private async Task EnableAdaptiveRefresh(RefreshRate refreshRate)
    {
        logger.LogTrace("AdaptiveRefreshRateFeature.EnableAdaptiveRefresh() Adaptive Refresh Feature Execution Started");
        
        try {
            await setRateHandler.SendAction(new SetRefreshRateAction(typeof(AdaptiveRefreshRateActor), refreshRate));
            FeatureActive = true;
        }
        catch (IpfException ipfEx) {
            logger.LogError (ipfEx, "{ClassName}.{MethodName}() Unable to reduce refresh rate to 0! IPF Error {Exception}",
                nameof(AdaptiveRefreshRateActor), nameof(EnableAdaptiveRefresh), ipfEx.ReturnCode);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{ClassName}.{MethodName}() Unable to reduce refresh rate to 0! Exception: {Exception}",
                nameof(AdaptiveRefreshRateActor), nameof(EnableAdaptiveRefresh), ex);
        }
        finally {
            // Cancelled whether or not the action succeeded, marking the delay as finished. After
            // a failed send FeatureActive stays false, so a later Start can try again.
            timerToken.Cancel();
        }
        
        logger.LogTrace("AdaptiveRefreshRateFeature.EnableAdaptiveRefresh() Adaptive Refresh Feature Execution Ended");
    }
    
    public async Task DisableAdaptiveRefresh()
    {
        try
        {
            // An exception from the full-rate send in CancelAdaptiveRefresh's finally block is
            // caught and logged here.
            await CancelAdaptiveRefresh();
        }
        catch (IpfException ipfEx)
        {
            logger.LogError(ipfEx, "{ClassName}.{MethodName}() Unable to restore refresh rate! IPF error code: {Exception}",
                nameof(AdaptiveRefreshRateActor), nameof(DisableAdaptiveRefresh), ipfEx.ReturnCode);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{ClassName}.{MethodName}() Unable to restore refresh rate! Exception: {Exception}",
                nameof(AdaptiveRefreshRateActor), nameof(DisableAdaptiveRefresh), ex);
        }
        
        logger.LogError("AdaptiveRefreshRateActor.DisableAdaptiveRefresh() Disabled Adaptive Refresh Rate");
    }

    private async Task CancelAdaptiveRefresh()
    {
        try
        {
            FeatureActive = false;
            timerToken.Cancel();
            // Awaiting the task lets any in-progress lower-rate action complete before the
            // full-rate action below is sent.
            await featureTask;
        }
        catch (Exception e)
        {
            logger.LogError(e, "{ClassName}.{MethodName}() Unable to complete feature task: {Exception}", 
                nameof(AdaptiveRefreshRateActor), nameof(DisableAdaptiveRefresh), e);
        }
        finally
        {
            // Runs even when the task faulted or was cancelled, so full refresh rate is always
            // requested.
            await setRateHandler.SendAction(new SetRefreshRateAction(typeof(AdaptiveRefreshRateActor), RefreshRate.FullRefreshRate));
        }
    }

    public async Task StartAdaptiveRefreshRate(int activationDelay, RefreshRate refreshRate, CancellationToken stoppingToken)
    {
        // If stoppingToken cancels this wait, the exception leaves before the try and no Release
        // runs.
        await featureTaskLock.WaitAsync(stoppingToken);
        try
        {
            // if we have not been cancelled or we are enabled, just return
            if (!timerToken.IsCancellationRequested || FeatureActive)
            {
                logger.LogTrace("AdaptiveRefreshRateActor.StartAdaptiveRefreshRate() skipping; task already running.");
                return;
            }

            logger.LogTrace("AdaptiveRefreshRateActor.StartAdaptiveRefreshRate() starting.");

            // restart the task & timer
            timerToken.Cancel();
            timerToken.Dispose();
            // Linked to stoppingToken, so host shutdown cancels the delay as well as
            // DisableAdaptiveRefresh.
            timerToken = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

            // Task.Run returns at once, so the caller does not wait out the delay. featureTask is
            // kept so CancelAdaptiveRefresh can await it.
            featureTask = Task.Run(async () =>
            {
                await WrappedAdaptiveRefreshRate(activationDelay, refreshRate, timerToken.Token);
            }, timerToken.Token);
        }
        finally
        {
            featureTaskLock.Release();
        }
    }

    private async Task WrappedAdaptiveRefreshRate(int activationDelay, RefreshRate refreshRate, CancellationToken stoppingToken)
    {
        logger.LogTrace("{ClassName}.{MethodName}() Starting ARR with {Delay} ms delay", nameof(AdaptiveRefreshRateActor), nameof(WrappedAdaptiveRefreshRate), activationDelay);
        try
        {
            // A cancellation during the delay returns below without touching the refresh rate.
            await adaptiveRefreshRateTimer.Delay(activationDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            logger.LogTrace("AdaptiveRefreshRateActor.WrappedAdaptiveRefreshRate() Enable Adaptive Refresh Rate Delay Timer Cancelled.");
            return;
        }
        logger.LogTrace("AdaptiveRefreshRateActor.WrappedAdaptiveRefreshRate() Enable Adaptive Refresh Rate Delay Timer Ended.");

        await EnableAdaptiveRefresh(refreshRate);
    }
}
