/*
 * Four internal characteristic identifier strings in GUID text form, as fast and reliable read and
 * write pairs.
 */
namespace LibBlueJay.BLE
{
    public static class BLEConstants
    {
        internal const string FastReadChar = "7e843037-9acc-4619-a57e-6fcc496c8ac7";
        internal const string FastWriteChar = "f250e05b-e930-47c4-a128-9afa6ab8cecc";
        internal const string ReliableReadChar = "61828a91-f278-49ab-b1a8-47faca7991f5";
        internal const string ReliableWriteChar = "8965980b-09b7-494d-859c-772ba9f1feba";
    }
}
