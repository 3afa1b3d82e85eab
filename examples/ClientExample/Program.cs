/*
 * Opens one ClientBackendLink whose callback prints every success, event and error. It maps the
 * first argument to one SDK call and prints the outcome. Argument words are parsed into SDK enums
 * without regard to case. A missing or malformed argument surfaces as an exception, which Main
 * reports as bad usage. Commands that report only through callbacks, and listen, wait before
 * returning, so callbacks can print before the link is disposed.
 */
using Intel.Cst.Client;
using Newtonsoft.Json;

namespace Intel.Cst.Examples
{
    /// <summary>
    /// Short client of the SDK: connects to the service through ClientBackendLink, runs one
    /// command given on the command line and prints its result, or the error, and every callback.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed when there is no argument or the command is unknown. The doubled quotes in the
        /// verbatim string print as single quote marks.
        /// </summary>
        private const string Usage = @"usage: ClientExample <command>
  enable <FeatureType>                                      e.g. enable WalkAwayLock
  disable <FeatureType>
  set <FeatureType> <FeatureProperty> <value> [Local|Global] e.g. set WalkAwayLock WaitInterval 10000
  get <FeatureType> [Local|Global]
  presence [Policy|Sensor|Platform]
  capability <FeatureType>
  capabilities
  snooze <ms>
  command <name> [json]                                     e.g. command ""get_value FEATURE_CAPABILITY"" 0
  listen <seconds>                                          prints events until the time is up";

        /// <summary>
        /// Prints whatever the service sends back through the link.
        /// </summary>
        private sealed class PrintingCallback : IFeatureCallback
        {
            public void OnSuccess(FeatureType featureType, ResponseType responseType) =>
                Console.WriteLine($"{DateTime.Now:T} [success] {featureType}: {responseType}");

            public void OnEvent(FeatureType featureType, EventType eventType, object eventPayload) =>
                Console.WriteLine($"{DateTime.Now:T} [event] {featureType}: {eventType} {JsonConvert.SerializeObject(eventPayload)}");

            /// <summary>
            /// The null-conditional accesses let a null Error print as empty fields instead of
            /// throwing.
            /// </summary>
            public void OnError(FeatureType featureType, Error state) =>
                Console.WriteLine($"{DateTime.Now:T} [error] {featureType}: {state?.ErrorType} {state?.Description}");
        }

        /// <summary>
        /// Runs the command named by args[0]; returns 0 on success, 1 on an error, 2 on bad usage.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            // The link is disposed when Main returns on any path, including from the catch blocks.
            using var link = new ClientBackendLink(new PrintingCallback());
            try
            {
                switch (args[0].ToLowerInvariant())
                {
                    case "enable":
                        // Enable and Disable report failures only through OnError; give events a moment.
                        link.Enable(Parse<FeatureType>(args[1]));
                        await Task.Delay(1000);
                        break;
                    case "disable":
                        link.Disable(Parse<FeatureType>(args[1]));
                        await Task.Delay(1000);
                        break;
                    case "set":
                        // Access(args, 4) reads the optional scope. For "set WalkAwayLock
                        // WaitInterval 10000" there is no args[4], so LOCAL is used. A missing
                        // args[3] throws IndexOutOfRangeException, which is reported as bad
                        // arguments.
                        await link.SetOption(Parse<FeatureType>(args[1]), Parse<FeatureProperty>(args[2]), args[3], Access(args, 4));
                        Console.WriteLine($"{args[1]}.{args[2]} = {args[3]}");
                        break;
                    case "get":
                        // The variable is declared as FeatureSetting, so the runtime type name is
                        // printed to show which concrete setting came back.
                        FeatureSetting setting = await link.GetOptions(Parse<FeatureType>(args[1]), Access(args, 2));
                        Console.WriteLine($"{setting.GetType().Name} {JsonConvert.SerializeObject(setting, Formatting.Indented)}");
                        break;
                    case "presence":
                        // Without a second argument, the POLICY status is read.
                        HumanPresenceStatusType presenceType = args.Length > 1 ? Parse<HumanPresenceStatusType>(args[1]) : HumanPresenceStatusType.POLICY;
                        Console.WriteLine($"{presenceType}: {await link.GetHumanPresenceStatus(presenceType)}");
                        break;
                    case "capability":
                        Print(args[1], await link.GetFeatureCapability(Parse<FeatureType>(args[1])));
                        break;
                    case "capabilities":
                        foreach (var capability in await link.GetAllFeatureCapabilities())
                            Print(capability.Key.ToString(), capability.Value);
                        break;
                    case "snooze":
                        // A non-numeric value makes int.Parse throw FormatException, which the
                        // second catch reports.
                        await link.SnoozeOnlookerDetection(int.Parse(args[1]));
                        Console.WriteLine($"Onlooker detection snoozed for {args[1]} ms");
                        break;
                    case "command":
                        // The optional second argument is parsed as JSON. For the usage example,
                        // "0" becomes a boxed integer. With no second argument, null is sent.
                        object input = args.Length > 2 ? JsonConvert.DeserializeObject(args[2]) : null;
                        // A null result prints as "(null)" instead of a blank line.
                        Console.WriteLine(await link.ExecuteCommand(args[1], input) ?? "(null)");
                        break;
                    case "listen":
                        Console.WriteLine($"Listening for {args[1]} s...");
                        // This only waits; anything printed meanwhile comes from PrintingCallback.
                        await Task.Delay(TimeSpan.FromSeconds(int.Parse(args[1])));
                        break;
                    default:
                        Console.WriteLine(Usage);
                        return 2;
                }
                return 0;
            }
            catch (ErrorException e)
            {
                Console.WriteLine($"Error {e.ErrorType}: {e.Message}");
                return 1;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is FormatException || e is JsonException)
            {
                // Only argument problems land here: a short args array, an unknown enum name, a
                // non-numeric number or bad JSON. Other exceptions leave Main.
                Console.WriteLine($"Bad arguments: {e.Message} (run without arguments for usage)");
                return 2;
            }
        }

        /// <summary>
        /// Maps a command-line word to an SDK enum member by name, ignoring case.
        /// </summary>
        private static T Parse<T>(string name) where T : struct, Enum => Enum.Parse<T>(name, ignoreCase: true);

        /// <summary>
        /// Reads the optional Local|Global word at args[index]; Local when absent.
        /// </summary>
        private static SettingsAccessType Access(string[] args, int index) =>
            args.Length > index ? Parse<SettingsAccessType>(args[index]) : SettingsAccessType.LOCAL;

        /// <summary>
        /// Prints one feature capability with its extended status.
        /// </summary>
        private static void Print(string feature, FeatureCapability capability) =>
            Console.WriteLine($"{feature}: capable={capability.Capable} {JsonConvert.SerializeObject(capability.ExtendedStatus)}");
    }
}
