/*
 * Two fragmentation length limits, a default one and a higher one.
 */
namespace LibBlueJay.Constants
{
    public static class BLEConstants
    {
        public const int DefaultMaxFragmentationLength = 155;
        public const int HigherMaxFragmentationLength = 185;
    }
}
