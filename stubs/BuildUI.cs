// Stand-in for the builder, Cosmos.Compiler.Builder.BuildUI. The real one compiles the kernel into a
// boot image and starts it on a machine; that is not rebuilt. This runs the kernel entry, the public
// static Init() of the class whose Main called Run(), in this process with the console standing for
// the machine's screen and keyboard, and runs it again each time Cosmos.Sys.Deboot.Reboot() resets it.
using System;
using System.Reflection;

namespace Cosmos.Compiler.Builder
{
    public static class BuildUI
    {
        public static void Run()
        {
            Action init = (Action)Delegate.CreateDelegate(typeof(Action),
                Assembly.GetEntryAssembly().EntryPoint.DeclaringType, "Init");
            while (true)
            {
                try { init(); return; }
                catch (Cosmos.Sys.RebootException) { }
            }
        }
    }
}
