/*
 * Gives the onlooker sensor status as invalid, valid, or obstructed, stored as a uint.
 */
namespace Intel.Cst.Core.Util
{
    public enum OnlookerSensorStatus : uint
    {
        Invalid,
        Valid,
        Obstructed
    }
}
