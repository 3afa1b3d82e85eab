using Intel.Cst.Core.EventSource;
using Newtonsoft.Json.Linq;
using Ipf;
using Microsoft.Extensions.Logging;
using static Ipf.CommonConstants;

namespace Intel.Cst.Core.Util;

/// <summary>
/// Extension methods for <see cref="IEfConnection"/>
/// </summary>
internal static class EfConnectionExtensions
{
    /// <summary>
    /// Paths are dot-separated; the last segment is the leaf event or command name.
    /// </summary>
    private const string EF_PATH_SEPARATOR = ".";

    /// <summary>
    /// Checks if an event exists
    /// </summary>
    /// <param name="efConnection">IPF-EF instance</param>
    /// <param name="eventPath">Full path of event relative to IPF-EF</param>
    /// <returns><see langword="true"/> if the event exists, otherwise <see langword="false"/></returns>
    public static bool EventExists(this IEfConnection efConnection, string eventPath) {
        CheckArguments(efConnection, eventPath);
        (string eventProviderPath, string eventName) = SplitPath(eventPath);
        // Events are looked up in the NOTIFICATION schema of their provider, commands in the
        // COMMAND schema.
        return NodeExistsInProviderSchema(efConnection, eventProviderPath, eventName, SchemaType.NOTIFICATION);
    }

    /// <summary>
    /// Checks if a command exists
    /// </summary>
    /// <param name="efConnection">IPF-EF instance</param>
    /// <param name="providerPath">Full path to provider of command</param>
    /// <param name="commandName">Leaf of command path</param>
    /// <returns><see langword="true"/> if the command exists, otherwise <see langword="false"/></returns>
    public static bool CommandExists(this IEfConnection efConnection, string providerPath, string commandName) {
        CheckArguments(efConnection, providerPath, commandName);
        return NodeExistsInProviderSchema(efConnection, providerPath, commandName, SchemaType.COMMAND);
    }

    /// <summary>
    /// Checks if a node exists
    /// </summary>
    /// <param name="efConnection">IPF-EF instance</param>
    /// <param name="nodePath">Full path to node relative to IPF-EF</param>
    /// <returns><see langword="true"/> if the node exists, otherwise <see langword="false"/></returns>
    /// <remarks>
    /// This method has been added because IPF has no way to check if a node exists.
    /// </remarks>
    public static bool NodeExists(this IEfConnection efConnection, string nodePath) {
        CheckArguments(efConnection, nodePath);
        // The node exists when GetNode returns non-null; errors thrown by the client propagate
        // rather than meaning false.
        return efConnection.GetNode(nodePath) != null;
    }

    /// <summary>
    /// Checks if IPF-EF is null or string parameters are null or whitespace
    /// </summary>
    private static void CheckArguments(IEfConnection efConnection, params string[] stringParams) {
        // All string arguments are validated together; any null, empty or whitespace value throws,
        // naming stringParams rather than the specific argument.
        ArgumentNullException.ThrowIfNull(efConnection, nameof(efConnection));
        // IPF will throw necessary exceptions if path is somehow malformed past this
        if (stringParams.Any(string.IsNullOrWhiteSpace)) {
            throw new ArgumentNullException(nameof(stringParams));
        }
    }

    /// <summary>
    /// Splits an IPF-EF event path into its subscription and event name
    /// </summary>
    /// <param name="fullPath">Path to split into subscription and event name</param>
    /// <returns>A tuple containing the subscription path and the event name</returns>
    /// <exception cref="ArgumentException">If the input path does not periods</exception>
    private static (string SubscriptionPath, string EventName) SplitPath(string fullPath) {
        // Only the last period splits the path, e.g. "a.b.c" gives provider "a.b" and event "c".
        int lastPeriodIndex = fullPath.LastIndexOf(EF_PATH_SEPARATOR, StringComparison.Ordinal);
        // A path without any period has no provider part and is rejected.
        if (lastPeriodIndex == -1) {
            throw new ArgumentException("Invalid IPF-EF path provided!");
        }
        // A trailing period yields an empty event name, and a leading period yields an empty
        // provider path; neither is rejected here.
        return (
            SubscriptionPath: fullPath[..lastPeriodIndex],
            EventName: fullPath[(lastPeriodIndex + 1)..]
        );
    }

    /// <summary>
    /// Checks if an event or command exists within a provider
    /// </summary>
    private static bool NodeExistsInProviderSchema(IEfConnection efConnection, string providerPath, string node, SchemaType schemaType) {
        // A null schema or missing "properties" object counts as not existing rather than failing.
        JObject providerSchema = efConnection.GetSchema(providerPath, schemaType);
        // Checks if the event/command exists within its namespace schema
        return providerSchema?["properties"]?[node] != null;
    }

}
