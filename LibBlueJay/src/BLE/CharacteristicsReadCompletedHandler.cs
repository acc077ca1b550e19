/*
 * Callback for IBLEDevice's fast and reliable characteristic read completions.
 */
namespace LibBlueJay.BLE
{
    public delegate void CharacteristicsReadCompletedHandler(object sender, BLECharateristicsReadEventArgs args);
}
