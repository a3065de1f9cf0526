namespace Cosmos.Sys
{
  public class Boot
  {

    // Brings the system up for the kernel; a fresh boot shows an empty screen.
    public void Execute()
    {
		if (!System.Console.IsOutputRedirected)
			System.Console.Clear();
    }
  }
}
