/*
 * Reads and writes the display's soft brightness through two IPF command strategies. The factory
 * builds one strategy per direction in the constructor, from static configurations that are shared
 * by all instances. No IPF-EF configuration is given, so both commands exist only in their IPF
 * core form. The setter takes a fraction of 1 and sends a whole percentage.
 */
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Gets and sets the display's soft brightness through IPF, as a whole percentage; a rejected
    /// command surfaces as <see cref="IpfException"/>.
    /// </summary>
    internal class BrightnessController : IBrightnessController
    {
        private readonly IIpfCommandStrategy<float, object> setStrategy;
        private readonly IIpfCommandStrategy<object?, float> getStrategy;

        public BrightnessController(IIpfCommandStrategyFactory ipfCommandStrategyFactory)
        {
            // Static readonly fields are initialized before the first instance is constructed, so
            // these configurations are ready here even though they are declared below.
            setStrategy = ipfCommandStrategyFactory.GetIpfCommandStrategy(setConfiguration);
            getStrategy = ipfCommandStrategyFactory.GetIpfCommandStrategy(getConfiguration);
        }

        /// <summary>
        /// The read command takes no input, so null is passed through the strategy's object? input
        /// type.
        /// </summary>
        public async ValueTask<float> GetDisplaySoftBrightness() => await getStrategy.ExecuteCommand(null);

        /// <summary>
        /// The strategy's task is returned without awaiting, so a failed command surfaces only
        /// where the caller awaits it.
        /// </summary>
        public Task SetDisplaySoftBrightness(float newBrightness) => setStrategy.ExecuteCommand(newBrightness);

        /// <summary>
        /// Turns a fraction into a rounded whole percentage, for example 0.5 * 100 gives 50. A
        /// fraction that rounds below zero makes Convert.ToUInt32 throw OverflowException before
        /// anything is sent. The null post-parser reflects that the set command returns no value.
        /// </summary>
        private static readonly IpfCommandConfiguration<float, object> setConfiguration =
            new IpfCommandConfiguration<float, object>(
                name: "SetDisplaySoftBrightness",
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<float, object>(
                    ipfCommandStringGetter: _ => "execute-primitive IETM SET_DISPLAY_SOFT_BRIGHTNESS",
                    ipfDataPreParser: brightness => IpfData.From(Convert.ToUInt32(brightness * 100)).SetType(IpfDataType.IPF_DATA_INT),
                    ipfDataPostParser: _ => null,
                    ipfDataParseException: (_, _) => null),
                ipfEfCommandConfiguration: null);

        private static readonly IpfCommandConfiguration<object?, float> getConfiguration =
            new IpfCommandConfiguration<object?, float>(
                name: "GetDisplaySoftBrightness",
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<object?, float>(
                    ipfCommandStringGetter: _ => "execute-primitive IETM GET_DISPLAY_SOFT_BRIGHTNESS",
                    ipfDataPreParser: _ => null,
                    ipfDataPostParser: _ => IpfData.From(uint.MaxValue).SetType(IpfDataType.UnsignedLong),
                    ipfDataParseException: (_, data) => IpfDataConverter.DecodeIpfUnsigned(data) / 100f),
                ipfEfCommandConfiguration: null);
    }
}
