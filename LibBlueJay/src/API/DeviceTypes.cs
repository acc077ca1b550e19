/*
 * Device kinds a scan can target; Any, at -1, stands apart from the zero-based kinds.
 */
namespace LibBlueJay.API
{
    public enum DeviceTypes
    {
        Any = -1,
        Prototype = 0,
        Aurora = 1,
        Cone = 2,
        Eagle = 3,
        Wheel = 4,
        HIGPSBaseStation = 5,
        HIGPSHat = 6,
        HIGPSRepeater = 7,
    }
}
