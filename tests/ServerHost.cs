using System;
using System.Runtime.InteropServices;
using System.Threading;
using HDAPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Does COM's part for a test: Main on its own thread, the class object found with CoGetClassObject
// and one server made through the class factory.
internal sealed unsafe class ServerHost : IDisposable
{
    [DllImport("libwin32.so")]
    private static extern int CoGetClassObject(Guid* clsid, uint context, void* info, Guid* iid, void** ppv);

    internal readonly Thread Loop = new Thread(() => Module1.Main(new string[0]));
    internal OPCHDAClassFactory* Factory;
    internal PELBEDORServer* Server;

    internal ServerHost()
    {
        Loop.Start();
        for (int i = 0; i < 500 && Factory == null; i++)
        {
            Thread.Sleep(10);
            Factory = (OPCHDAClassFactory*)ClassObject(out _);
        }

        void* server;
        Assert.Equal(0, Module1.ClassFactoryCreateInstance(Factory, null, null, &server));
        Server = (PELBEDORServer*)server;
    }

    internal static void* ClassObject(out int hr)
    {
        void* factory;
        fixed (Guid* clsid = &Module1.CLSID_OPCHDAServer)
        {
            hr = CoGetClassObject(clsid, 4u, null, null, &factory);
        }

        return factory;
    }

    internal AppPlugin Plugin => (AppPlugin)GCHandle.FromIntPtr((IntPtr)Server->PluginHandle).Target;

    // Releases the server's last reference, after which the message loop must end.
    public void Dispose()
    {
        if (Server != null)
        {
            Module1.ServerRelease(Server);
            Server = null;
        }

        Assert.True(Loop.Join(5000), "the message loop did not end");
    }
}
