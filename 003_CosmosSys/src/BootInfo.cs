/*
 * Each getter returns its type's maximum value as a fixed constant, sharing no state and needing
 * no call order.
 */
namespace Cosmos.Sys
{
  public static class BootInfo
  {

    public static uint GetVbeControlInfoAddr()
    {
		return uint.MaxValue;
    }

    public static uint GetVbeModeInfoAddr()
    {
		return uint.MaxValue;
    }

    /// <summary>
    /// Returns a ushort, so its maximum is 65535 rather than the uint maximum above.
    /// </summary>
    public static ushort GetVbeMode()
    {
		return ushort.MaxValue;
    }
  }
}
