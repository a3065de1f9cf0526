namespace Cosmos.Sys
{
  public static class BootInfo
  {

    public static uint GetVbeControlInfoAddr()
    {
		unchecked {
			return (uint)-1;
		}
    }

    public static uint GetVbeModeInfoAddr()
    {
		unchecked {
			return (uint)-1;
		}
    }

    public static ushort GetVbeMode()
    {
		unchecked {
			return (ushort)-1;
		}
    }
  }
}
