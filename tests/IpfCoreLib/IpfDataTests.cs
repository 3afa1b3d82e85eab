/*
 * Checks that IpfData accepts IPF_DATA_INT as a tag for a uint but refuses STRING. It also checks
 * that RunWithTimeout returns a finished task's result and throws TimeoutException when the task
 * outlasts the limit.
 */
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Tests.IpfCoreLib;

public class IpfDataTests
{
    [Fact]
    public void UintSentByTheCoreRoundTripsUnderItsAlias()
    {
        var data = IpfData.From(30u).SetType(IpfDataType.IPF_DATA_INT);

        Assert.Equal(30u, data.ToBaseType());
    }

    [Fact]
    public void RetaggingToAnotherCsTypeIsRefused()
    {
        Assert.Throws<ArgumentException>(() => IpfData.From(30u).SetType(IpfDataType.STRING));
    }

    [Fact]
    public async Task RunWithTimeoutThrowsTimeoutWhenTheTaskHangs()
    {
        Assert.Equal(7, await TaskUtilities.RunWithTimeout(Task.FromResult(7), 100));
        await Assert.ThrowsAsync<TimeoutException>(() => TaskUtilities.RunWithTimeout(Task.Delay(5000), 50));
    }
}
