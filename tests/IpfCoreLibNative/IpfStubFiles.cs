using System.Runtime.InteropServices;

namespace Intel.Cst.Tests.IpfCoreLibNative;

/// <summary>
/// Points the platform framework stand-in (stubs/ipf) at a fresh state file and log of its own.
/// The stand-in reads IPF_STUB_STATE and IPF_STUB_LOG from the native environment when it starts
/// (IpfCore_Init, IpfCreate), which Environment.SetEnvironmentVariable does not change on Linux,
/// so they are set through libc. Tests using it belong to the "ipf-stub" collection, which runs
/// them one at a time.
/// </summary>
internal static class IpfStubFiles
{
    [DllImport("libc", EntryPoint = "setenv")]
    internal static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

    /// <returns>the path of the new state file, holding <paramref name="state"/></returns>
    public static string UseNew(string state)
    {
        var folder = Directory.CreateTempSubdirectory("ipf-stub-").FullName;
        var statePath = Path.Combine(folder, "ipf-stub.state");
        File.WriteAllText(statePath, state);
        SetNativeEnvironmentVariable("IPF_STUB_STATE", statePath, 1);
        SetNativeEnvironmentVariable("IPF_STUB_LOG", Path.Combine(folder, "ipf-stub.log"), 1);
        return statePath;
    }
}
