using Intel.Cst.Core.Query;
using Intel.Cst.Core.QueryHandler;
using Intel.Ipf.CoreLib;

namespace Intel.Cst.Core.Util
{
    /// <summary>
    /// Asks the platform what the panel supports: refresh rate capability through IPF (bit 0 low,
    /// bit 1 zero refresh rate), touch pause scan through its status query.
    /// </summary>
    internal class PanelHelper : IPanelHelper
    {
        private readonly IIpfCommandStrategy<object?, uint> refreshRateCapabilityStrategy;
        private readonly IDataQueryHandler<TouchPauseScanStatusQuery, TouchPauseScanState> touchPauseScanStatusQueryHandler;

        public PanelHelper(IIpfCommandStrategyFactory ipfCommandStrategyFactory,
            IDataQueryHandler<TouchPauseScanStatusQuery, TouchPauseScanState> touchPauseScanStatusQueryHandler)
        {
            refreshRateCapabilityStrategy = ipfCommandStrategyFactory.GetIpfCommandStrategy(refreshRateCapabilityConfiguration);
            this.touchPauseScanStatusQueryHandler = touchPauseScanStatusQueryHandler;
        }

        public async Task<(bool lowRefreshRateCapable, bool zeroRefreshRateCapable)> GetAdaptiveRefreshRateCapability()
        {
            uint capability = await refreshRateCapabilityStrategy.ExecuteCommand(null);
            return ((capability & 1) != 0, (capability & 2) != 0);
        }

        public async Task<bool> GetTouchPauseScanCapability() =>
            (await touchPauseScanStatusQueryHandler.SendQuery(new TouchPauseScanStatusQuery(typeof(PanelHelper)))).Capable;

        private static readonly IpfCommandConfiguration<object?, uint> refreshRateCapabilityConfiguration =
            new IpfCommandConfiguration<object?, uint>(
                name: "GetAdaptiveRefreshRateCapability",
                ipfCoreCommandConfiguration: new IpfCoreCommandConfiguration<object?, uint>(
                    ipfCommandStringGetter: _ => "execute-primitive IETM GET_USER_BASED_REFRESH_RATE_CAPABILITY",
                    ipfDataPreParser: _ => null,
                    ipfDataPostParser: _ => IpfData.From(uint.MaxValue).SetType(IpfDataType.UnsignedLong),
                    ipfDataParseException: (_, data) => IpfDataConverter.DecodeIpfUnsigned(data)),
                ipfEfCommandConfiguration: null);
    }
}
