/*
 * Checks three core utilities: a data vault write action accepts only the exact value type its key
 * declares, and a data vault read query handler rejects a platform answer of another type. A clock
 * timer reports completion before it starts and again only after its callback has run. The read
 * test sends one fixed IPF answer through a command strategy factory into the handler, so no
 * platform connection is needed.
 */
using Intel.Cst.Core;
using Intel.Cst.Core.Action;
using Intel.Cst.Core.Query;
using Intel.Cst.Core.QueryHandler;
using Intel.Cst.Core.Util;
using Intel.Ipf.CoreLib;
using Microsoft.Extensions.Logging.Abstractions;
using static Intel.Cst.Core.Util.WelnobexDataVault;

namespace Intel.Cst.Tests.CoreUtil;

public class UtilTests
{
    /// <summary>
    /// Answers every IPF command with one fixed value.
    /// </summary>
    private class FixedAnswerConnection(IpfData answer) : IConnectionUtility
    {
        /// <summary>
        /// Ignores the command string, both data arguments and retryCount, and always reports
        /// CommandSuccess with the same answer.
        /// </summary>
        public Task<Tuple<IpfData, ReturnCode>> ExecuteCommand(string commandString, IpfData reqPtr, IpfData respPtr, uint retryCount = 5) =>
            Task.FromResult(Tuple.Create(answer, ReturnCode.CommandSuccess));

        public Task<IEventStream> RegisterForEvents(EventType eventType, string participantName, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }

    [Fact]
    public void DataVaultWriteTakesOnlyTheKeysType()
    {
        // An int 6500 is refused, while the same number as uint is accepted, so the key's type
        // must match exactly.
        Assert.Throws<ArgumentException>(() => new WriteExternalStoreVariableAction(typeof(UtilTests), DvNamespace.WELNOBEX, DvKey.RestorePointBrightness, 6500, true));
        Assert.Equal(6500u, new WriteExternalStoreVariableAction(typeof(UtilTests), DvNamespace.WELNOBEX, DvKey.RestorePointBrightness, 6500u, true).Value);
    }

    [Fact]
    public async Task DataVaultReadRejectsAValueOfAnotherType()
    {
        // The answer is the string "6500" while the key's type is uint, so the handler is expected
        // to throw.
        var factory = new IpfCoreCommandStrategyFactory(NullLoggerFactory.Instance, new FixedAnswerConnection(IpfData.From("6500")));
        var handler = new DataVaultReadQueryHandler(NullLogger<DataVaultReadQueryHandler>.Instance, factory);

        var exception = await Assert.ThrowsAsync<InconsistentDvKeyTypeException>(async () =>
            await handler.SendQuery(new ExternalStoreQuery(typeof(UtilTests), DvNamespace.WELNOBEX, DvKey.RestorePointBrightness)));
        Assert.Equal(typeof(uint), exception.ExpectedType);
    }

    [Fact]
    public async Task ClockTimerIsCompletedBeforeStartAndAgainOnlyWhenItFires()
    {
        var fired = new TaskCompletionSource();
        var timer = new ClockTimerFactory(NullLoggerFactory.Instance, new Clock())
            .CreateClockTimer(nameof(UtilTests), "Timer", () => { fired.TrySetResult(); return Task.CompletedTask; });

        // The timer reads Completed on a fresh instance and not after Start(200). It reads
        // Completed again only once the callback has set fired, and the five-second wait stops a
        // timer that never fires from hanging the test.
        Assert.True(timer.Completed);
        await timer.Start(200);
        Assert.False(timer.Completed);
        await fired.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(timer.Completed);
    }
}
