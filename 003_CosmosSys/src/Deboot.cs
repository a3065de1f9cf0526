namespace Cosmos.Sys
{
  public static class Deboot
  {

    // Turns the machine off: nothing after the call runs.
    public static void ShutDown()
    {
		System.Environment.Exit(0);
    }

    // Resets the machine: whatever runs the kernel catches this and starts it again from Init().
    public static void Reboot()
    {
		throw new RebootException();
    }
  }

  public sealed class RebootException : System.Exception
  {
  }
}
