/*
 * Registers BLEDevice with DependencyService as the IBLEDevice implementation.
 */
using LibBlueJay.BLE;

using Xamarin.Forms;

namespace LibBlueJay
{
  public class LibBlueJay
  {
    public static void Init()
    {
      DependencyService.Register<IBLEDevice, BLEDevice>();
    }
  }
}
