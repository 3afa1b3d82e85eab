/*
 * Describes one IPF-EF operation. The extension path, execution type, minimum EF version and
 * output marshaler are required for every type. The command name and input marshaler are required
 * for ExecuteCommand and must be null for GetNode and GetValue. The constructor enforces these
 * rules by throwing, so any instance it returns matches its execution type.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Intel.Cst.Core.Util
{
    internal class IpfEfCommandConfiguration<TD, TR>
    {
        public string EfSdkCommandPath { get; private init; }

        public string EfCommandName { get; private init; }

        public Func<TD, JObject> InputDataMarshaler { get; private init; }

        public Func<TD, JToken, TR> OutputDataMarshaler { get; private init; }

        public IpfEfExecutionType ExecutionType { get; private init; }
        
        public Version MinimumEfVersion { get; private init; }

        public IpfEfCommandConfiguration(
            string extensionPath,
            string command,
            Func<TD, JObject> jsonPayloadGetter,
            Func<TD, JToken, TR> ipfExecutionResultGetter, IpfEfExecutionType executionType, Version version)
        {
            // Whitespace-only paths such as "  " are rejected along with null and empty ones, and
            // all three cases throw ArgumentNullException.
            if (string.IsNullOrWhiteSpace(extensionPath))
            {
                throw new ArgumentNullException(nameof(extensionPath));
            }

            this.EfSdkCommandPath = extensionPath;

            // This catches integers cast to the enum that name no member, e.g.
            // (IpfEfExecutionType)99.
            if (!Enum.IsDefined(typeof(IpfEfExecutionType), executionType))
            {
                throw new ArgumentOutOfRangeException(nameof(executionType), $"Invalid EF execution type {executionType}!");
            }

            this.ExecutionType = executionType;
            OutputDataMarshaler = ipfExecutionResultGetter ?? throw new ArgumentNullException(nameof(ipfExecutionResultGetter));
            MinimumEfVersion = version ?? throw new ArgumentNullException(nameof(version)); ;


            if (executionType == IpfEfExecutionType.ExecuteCommand)
            {
                InputDataMarshaler = jsonPayloadGetter ?? throw new ArgumentNullException(nameof(jsonPayloadGetter));
                EfCommandName = command ?? throw new ArgumentNullException(nameof(command));
                // Returning early means the checks below, which demand null for both values, apply
                // only to GetNode and GetValue.
                return;
            }

            if (jsonPayloadGetter != null)
            {
                throw new ArgumentException($"Input data marshaler not valid for execution type {executionType}", nameof(jsonPayloadGetter));
            }


            if (command != null)
            {
                throw new ArgumentException($"Command name not valid for execution type {executionType}", nameof(command));
            }
        }
    }
}
