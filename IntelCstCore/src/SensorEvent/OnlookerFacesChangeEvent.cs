using Intel.Cst.Core.Util;

namespace Intel.Cst.Core.SensorEvent;

using System.Collections.Generic;

/// <summary>
/// This event is raised by Human Proximity Detector when the total faces(percobso) detected at a particular distance or less
///This event will be forwarded to Onlooker Security policy
/// </summary>
internal class OnlookerFacesChangeEvent : AbstractSensorEvent
{
    public readonly IList<FaceData> FacesDetected;

    /// <summary>
    /// A null clock is passed, so the timestamp always comes from the system clock and this event
    /// cannot use an injected clock.
    /// </summary>
    public OnlookerFacesChangeEvent(IList<FaceData> facesDetected)
        : base(null)
    {
        this.FacesDetected = facesDetected;
    }

    public override string ToString()
    {
        // Each face is formatted by its own ToString; a null list makes string.Join throw.
        var sb = string.Join(",", this.FacesDetected);

        return $"{base.ToString()}[{sb}]";
    }
}
