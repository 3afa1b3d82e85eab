/*
 * Checks that a native execute-command error from an empty platform state reaches .NET as
 * ProviderNotFoundException, carrying IPF_ERR_EXECCMD and the command name.
 */
using Intel.Cst.Tests.IpfCoreLibNative;
using Ipf;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Tests.IpfClientApi;

[Collection("ipf-stub")]
public class ClientApiJsonTests
{
    [Fact]
    public void NativeErrorBecomesTheExceptionItsTypeNames()
    {
        IpfStubFiles.UseNew("");
        using var client = new ClientApiJson();

        var e = Assert.Throws<ProviderNotFoundException>(
            () => client.ExecuteCommand("Platform.Features.Missing", new JObject { ["Run"] = true }));

        Assert.Equal(IpfError.IPF_ERR_EXECCMD, e.error);
        Assert.Contains("Platform.Features.Missing", e.Message);
    }
}
