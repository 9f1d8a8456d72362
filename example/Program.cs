/*
 * Runs the server and a scripted client in one process. Module1.Main pumps messages on its own
 * thread while Main waits for the class object to appear. Main then creates one server through the
 * factory and calls its interface methods directly through the sub-object pointers, printing every
 * HRESULT with Show. It makes two browsers, one unfiltered and one limited to items matching
 * *.Pressure, and releases both before the server. Finally it waits up to 5 s for the loop thread
 * and returns 0 only if the thread ended and CoGetClassObject now fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using HDAPlugin;
using static HDAPlugin.BrowseDirection;

// Does the part of COM and an OPC HDA client, which do not run here: starts the server, gets its
// class object, creates a server and calls its method bodies the way COM dispatch would.
internal static unsafe class Program
{
    [DllImport("libwin32.so")]
    private static extern int CoGetClassObject(Guid* clsid, uint context, void* info, Guid* iid, void** ppv);

    private static int Main()
    {
        // Module1.Main registers the class factory on this thread, so the factory becomes visible
        // only after a delay, which the polling loop below waits out.
        Thread loop = new Thread(() => Module1.Main(new string[0]));
        loop.Start();
        OPCHDAClassFactory* factory = null;
        // Polls every 10 ms for at most 500 tries, about 5 s, and stops as soon as a non-null
        // class object comes back.
        for (int i = 0; i < 500 && factory == null; i++)
        {
            Thread.Sleep(10);
            factory = (OPCHDAClassFactory*)ClassObject(out _);
        }

        Show("CoGetClassObject", factory != null ? 0 : 1, factory != null ? "class object found" : "not registered");
        void* created;
        // riid is passed as null because ClassFactoryCreateInstance never reads it. The new server
        // starts with one reference, which ServerRelease drops near the end.
        Show("IClassFactory::CreateInstance", Module1.ClassFactoryCreateInstance(factory, null, null, &created), null);
        PELBEDORServer* server = (PELBEDORServer*)created;

        // Each sub-object holds only a pointer back to the server, so the AOSCOMN pointer can be
        // handed over as the IAOSCOMN that the IOPCCommon bodies take.
        IAOSCOMN* common = (IAOSCOMN*)server->m_pCommon;
        uint lcid;
        char* text;
        Show("IOPCCommon::SetLocaleID(0x409)", Module1.CommonSetLocaleID(common, 0x409), null);
        Show("IOPCCommon::GetLocaleID", Module1.CommonGetLocaleID(common, &lcid), "0x" + lcid.ToString("X"));
        // 0x80004005 is larger than int.MaxValue, so the cast needs unchecked to give the negative
        // HRESULT.
        int hr = Module1.CommonGetErrorString(common, unchecked((int)0x80004005), &text);
        Show("IOPCCommon::GetErrorString(E_FAIL)", hr, "\"" + new string(text) + "\"");
        Module1.CoTaskMemFree(text);
        // fixed pins the string and passes a pointer to its characters, which stays valid only
        // inside the block.
        fixed (char* name = "example client")
        {
            Show("IOPCCommon::SetClientName(\"example client\")", Module1.CommonSetClientName(common, name), null);
        }

        IOPCHDA_Browser* browser;
        // A count of 0 with null arrays asks for no filter, so this browser sees every item.
        Show("IOPCHDA_Server::CreateBrowse(no filter)",
            Module1.ServerCreateBrowse(server->m_pServer, 0, null, null, null, &browser, null), null);
        IAOSBrowser* b = (IAOSBrowser*)browser;
        // Each Down appends the branch to the current position, so after these two calls the
        // position is Plant.Boiler. Up then cuts it back at the last dot, to Plant.
        Move(b, Down, "Plant");
        Move(b, Down, "Boiler");
        Position(b);
        ItemID(b, "Temperature");
        Move(b, Up, null);
        Position(b);
        // Direct replaces the whole position with the given dotted path instead of appending to
        // it.
        Move(b, Direct, "Utilities.Water");
        ItemID(b, "Flow");

        // The filter arrays are parallel, one entry per filter. equal holds operator code 1, which
        // the plug-in's browser treats as OPCHDA_EQUAL.
        uint attribute = 13; // OPCHDA_ITEMID
        int equal = 1;
        int* errors;
        tagVARIANT filter;
        // Writes a VARIANT holding the pattern as a BSTR into filter, which has the same size as
        // the native VARIANT.
        Marshal.GetNativeVariantForObject("*.Pressure", (IntPtr)(&filter));
        // errors receives one result per filter, so errors[0] is the result for the single filter.
        Show("IOPCHDA_Server::CreateBrowse(ITEMID = \"*.Pressure\")",
            Module1.ServerCreateBrowse(server->m_pServer, 1, &attribute, &equal, &filter, &browser, &errors),
            "filter result 0x" + errors[0].ToString("X8"));
        Module1.CoTaskMemFree(errors);
        // The filtered browser knows only ids that match *.Pressure, so a Direct move succeeds
        // only to a branch that has such an id below it.
        IAOSBrowser* filtered = (IAOSBrowser*)browser;
        Move(filtered, Direct, "Utilities.Air");
        ItemID(filtered, "Pressure");
        Move(filtered, Direct, "Plant.Turbine");

        // The server only keeps the sink; nothing here makes the plug-in call it.
        IntPtr* table = stackalloc IntPtr[12];
        // table is twelve null slots and sink points at a pointer to it, which is the shape of a
        // COM object whose first field is its function table. Because it lives on this stack, it
        // must be unadvised before Main returns.
        IntPtr** sink = &table;
        uint cookie;
        hr = Module1.ConnectionPointAdvise(server->m_pConnectionPoint, (IUnknown*)sink, &cookie);
        Show("IConnectionPoint::Advise(IOPCHDA_DataCallback)", hr, "cookie " + cookie);
        // cookie + 1 never equals the stored cookie, so this call fails with
        // CONNECT_E_NOCONNECTION and leaves the sink in place. The next call, with the real
        // cookie, removes it.
        Show("IConnectionPoint::Unadvise(cookie + 1)", Module1.ConnectionPointUnadvise(server->m_pConnectionPoint, cookie + 1), null);
        Show("IConnectionPoint::Unadvise(cookie)", Module1.ConnectionPointUnadvise(server->m_pConnectionPoint, cookie), null);
        Show("IOPCHDA_AsyncRead::Cancel(5)", Module1.AsyncReadCancel(server->m_pAsyncRead, 5), null);
        int capabilities;
        Show("IOPCHDA_SyncUpdate::QueryCapabilities",
            Module1.SyncUpdateQueryCapabilities(server->m_pSyncUpdate, &capabilities), null);

        // Mistakes the code checks for: an unknown branch, an empty node name (and the wrong
        // cookie above).
        Move(b, Down, "Nowhere");
        ItemID(b, "");

        // Each Release prints the reference count it leaves behind. Both browsers are released
        // before the server.
        Console.WriteLine("IOPCHDA_Browser::Release -> " + Module1.BrowserRelease(b) + " references left");
        Console.WriteLine("IOPCHDA_Browser::Release(filtered) -> " + Module1.BrowserRelease(filtered) + " references left");
        Console.WriteLine("IOPCHDA_Server::Release -> " + Module1.ServerRelease(server) + " references left");
        bool ended = loop.Join(5000);
        Console.WriteLine("message loop ended: " + ended);
        // After the server's last release the class object should no longer be registered, so a
        // nonzero hr here counts toward a successful exit code.
        ClassObject(out hr);
        Show("CoGetClassObject", hr, "after the last release");
        return ended && hr != 0 ? 0 : 1;
    }

    /// <summary>
    /// Context 4 asks for a local server and iid is null. The class object pointer is returned and
    /// its HRESULT goes out through hr.
    /// </summary>
    private static void* ClassObject(out int hr)
    {
        void* factory;
        fixed (Guid* clsid = &Module1.CLSID_OPCHDAServer)
        {
            hr = CoGetClassObject(clsid, 4u, null, null, &factory);
        }

        return factory;
    }

    /// <summary>
    /// For a null branch, fixed gives a null pointer, which is how Up is called with no name.
    /// </summary>
    private static void Move(IAOSBrowser* b, BrowseDirection direction, string branch)
    {
        fixed (char* text = branch)
        {
            Show("IOPCHDA_Browser::ChangeBrowsePosition(" + (direction == Up ? "UP" : direction == Down ? "DOWN" : "DIRECT")
                + (branch == null ? "" : ", \"" + branch + "\"") + ")", Module1.BrowserChangeBrowsePosition(b, (int)direction, text), null);
        }
    }

    private static void Position(IAOSBrowser* b)
    {
        char* text;
        int hr = Module1.BrowserGetBranchPosition(b, &text);
        Show("IOPCHDA_Browser::GetBranchPosition", hr, Take(text));
    }

    private static void ItemID(IAOSBrowser* b, string node)
    {
        // text starts null, so Take gets null and prints no detail when the call fails without
        // writing a result.
        char* text = null;
        fixed (char* name = node)
        {
            int hr = Module1.BrowserGetItemID(b, name, &text);
            Show("IOPCHDA_Browser::GetItemID(\"" + node + "\")", hr, Take(text));
        }
    }

    /// <summary>
    /// Quotes the text and frees it with Marshal.FreeHGlobal, so Take must only be given strings
    /// allocated from that heap. A null pointer gives null.
    /// </summary>
    private static string Take(char* text)
    {
        if (text == null)
        {
            return null;
        }

        string s = "\"" + new string(text) + "\"";
        Marshal.FreeHGlobal((IntPtr)text);
        return s;
    }

    /// <summary>
    /// Prints the HRESULT as eight hex digits, so E_INVALIDARG (-2147024809) shows as 0x80070057.
    /// </summary>
    private static void Show(string call, int result, string detail)
    {
        Console.WriteLine(call + " -> 0x" + result.ToString("X8") + (detail == null ? "" : " " + detail));
    }
}
