/*
 * Drives the HDA server's exported entry points directly through Module1, against a live message
 * loop that ServerHost supplies, and checks both return codes and the state left in the server
 * structs. Most tests build a host, reach each interface struct through the server's fields
 * (m_pServer, m_pCommon, m_pConnectionPoint and the like), and let Dispose release the last
 * reference so the loop ends. Private helpers wrap browser creation, branch moves, item IDs and
 * relative-time parsing, and they take ownership of the strings the server returns. Tests run one
 * at a time because the assembly turns off parallel runs, and the module keeps shared state such
 * as lastReleaseCount, Initialized and the registered class object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HDAPlugin;
using Xunit;
using static HDAPlugin.BrowseDirection;

public unsafe class ServerTests
{
    /// <summary>
    /// These are COM result codes written as signed ints, so they compare directly with the int
    /// results of Module1's entry points.
    /// </summary>
    private const int S_FALSE = 1;
    private const int E_FAIL = -2147467259;
    private const int E_NOTIMPL = -2147467263;
    private const int E_INVALIDARG = -2147024809;

    [Fact]
    public void MainRegistersTheClassObjectAndEndsWhenTheLastServerGoes()
    {
        using (ServerHost host = new ServerHost())
        {
            Assert.True(host.Factory != null);
            Assert.True(host.Loop.IsAlive);
        }

        // Once Dispose has ended the loop, the class object is no longer registered, so
        // CoGetClassObject yields a null pointer together with the not-registered code.
        Assert.True(ServerHost.ClassObject(out int hr) == null);
        Assert.Equal(-2147221164, hr); // REGDB_E_CLASSNOTREG
    }

    [Fact]
    public void LastReleaseDeletesTheServerItsBrowsersAndThePlugin()
    {
        // The host is not under using here, because the test releases the server itself and calls
        // Dispose by hand after unlocking the factory.
        ServerHost host = new ServerHost();
        IAOSBrowser* first = NewBrowser(host);
        // After the browser is made, AddRef returns 2, which shows the server's count was still 1.
        // lastReleaseCount then matches the 1 that Release just returned.
        Assert.Equal(2u, Module1.ServerAddRef(host.Server));
        Assert.Equal(1u, Module1.ServerRelease(host.Server));
        Assert.Equal(1, Module1.lastReleaseCount);
        // BrowserList holds the newest browser's address as an int. A second browser becomes the
        // head, and releasing the first unlinks it while leaving the second in place.
        Assert.Equal((int)(nint)first, host.Server->BrowserList);
        IAOSBrowser* second = NewBrowser(host);
        Assert.Equal(0u, Module1.BrowserRelease(first));
        Assert.Equal((int)(nint)second, host.Server->BrowserList);
        // The weak references are taken through non-inlined helpers, so no strong reference to the
        // plugin or browser lingers in this frame and blocks the collection below.
        WeakReference plugin = Weak(host.Server->PluginHandle);
        WeakReference browser = Weak(((PELBEDORBrowser*)second)->BrowserHandle);

        // The factory lock keeps the module alive after the final server Release.
        // ServerCanUnloadNow reports S_FALSE and the loop thread is still up, while the plugin has
        // already stopped running.
        Assert.Equal(0, Module1.ClassFactoryLockServer(host.Factory, 1));
        Assert.Equal(0u, Module1.ServerRelease(host.Server));
        // The pointer is cleared so that Dispose does not release the deleted server a second
        // time.
        host.Server = null;
        Assert.Equal(1, Module1.ServerCanUnloadNow());
        Assert.True(host.Loop.IsAlive);
        Assert.False(Running(plugin));
        Assert.Equal(0, Module1.ClassFactoryLockServer(host.Factory, 0));
        Assert.Equal(0, Module1.ServerCanUnloadNow());
        // This runs after the lock is dropped, and Dispose's Join then expects the loop to have
        // ended.
        Module1.OPCHDAServerUnload();
        host.Dispose();

        // A full collection with finalizers shows that deleting the server freed the GC handles
        // for both the plugin and the surviving browser.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.False(plugin.IsAlive);
        Assert.False(browser.IsAlive);
    }

    [Fact]
    public void ClassFactoryRefusesAggregation()
    {
        using (ServerHost host = new ServerHost())
        {
            void* other;
            // Passing any outer unknown, here the server itself, makes CreateInstance refuse with
            // an aggregation error.
            Assert.Equal(-2147221232, Module1.ClassFactoryCreateInstance(host.Factory, (IUnknown*)host.Server, null, &other));
        }
    }

    [Fact]
    public void CommonSetsLocaleAndGivesTheErrorText()
    {
        using (ServerHost host = new ServerHost())
        {
            IAOSCOMN* common = (IAOSCOMN*)host.Server->m_pCommon;
            uint lcid, count;
            // The pointer is seeded non-null so the check below proves the call wrote null.
            uint* lcids = (uint*)1;
            char* text;
            Assert.Equal(0x800, host.Server->LCID);
            Assert.Equal(0, Module1.CommonSetLocaleID(common, 0x409));
            Assert.Equal(0, Module1.CommonGetLocaleID(common, &lcid));
            Assert.Equal(0x409u, lcid);
            Assert.Equal(0, Module1.CommonQueryAvailableLocaleIDs(common, &count, &lcids));
            Assert.True(count == 0 && lcids == null);
            Assert.Equal(0, Module1.CommonGetErrorString(common, E_FAIL, &text));
            // GetErrorString hands back a copy of the module's error text rather than the shared
            // buffer, and the caller frees it with CoTaskMemFree.
            Assert.True(text != Module1.pErrorString);
            Assert.Equal(new string(Module1.pErrorString), new string(text));
            Module1.CoTaskMemFree(text);
            fixed (char* name = "trend viewer")
            {
                Assert.Equal(0, Module1.CommonSetClientName(common, name));
            }
        }
    }

    [Fact]
    public void BrowserWalksTheItems()
    {
        using (ServerHost host = new ServerHost())
        {
            IAOSBrowser* b = NewBrowser(host);
            // Down moves one level by name, Up drops the last dotted segment, Direct jumps to a
            // full dotted path, and an empty path returns to the root. For example, at
            // Plant.Boiler the node Pressure yields Plant.Boiler.Pressure.
            Assert.Equal(0, Move(b, Down, "Plant"));
            Assert.Equal(0, Move(b, Down, "Boiler"));
            Assert.Equal("Plant.Boiler", Position(b));
            Assert.Equal("Plant.Boiler.Pressure", ItemID(b, "Pressure", out int hr));
            Assert.Equal(0, Move(b, Up, null));
            Assert.Equal("Plant", Position(b));
            Assert.Equal("Plant.Turbine", ItemID(b, "Turbine", out hr));
            Assert.Equal(0, Move(b, Direct, "Utilities.Air"));
            Assert.Equal("Utilities.Air.Pressure", ItemID(b, "Pressure", out hr));
            Assert.Equal(0, Move(b, Direct, ""));
            Assert.Equal("", Position(b));
        }
    }

    [Fact]
    public void BrowserWithItemIdFilterKeepsMatchingItems()
    {
        using (ServerHost host = new ServerHost())
        {
            int* errors;
            // This sets one filter on attribute 13 with operator 1 and pattern *.Temperature.
            // Under Utilities.Water the Temperature item resolves but Flow does not, and
            // Plant.Turbine can no longer be reached.
            IAOSBrowser* b = NewBrowser(host, new[] { 13u }, new[] { 1 }, "*.Temperature", &errors, out int hr);
            Assert.Equal(0, hr);
            Assert.Equal(0, errors[0]);
            Assert.Equal(0, Move(b, Direct, "Utilities.Water"));
            Assert.Equal("Utilities.Water.Temperature", ItemID(b, "Temperature", out hr));
            Assert.Null(ItemID(b, "Flow", out hr));
            Assert.Equal(E_INVALIDARG, Move(b, Direct, "Plant.Turbine"));

            // With operator 6 and pattern Plant.*, Down into Plant is refused. At the root, an
            // item ID comes back with no leading dot, so Status stays Status.
            b = NewBrowser(host, new[] { 13u }, new[] { 6 }, "Plant.*", &errors, out hr);
            Assert.Equal(E_INVALIDARG, Move(b, Down, "Plant"));
            Assert.Equal("Status", ItemID(b, "Status", out hr));
        }
    }

    [Fact]
    public void BrowserRefusesBadCalls()
    {
        using (ServerHost host = new ServerHost())
        {
            IAOSBrowser* b = NewBrowser(host);
            // At the root there is nothing to go Up to, so this fails with E_FAIL rather than
            // E_INVALIDARG.
            Assert.Equal(E_FAIL, Move(b, Up, null));
            Assert.Equal(E_INVALIDARG, Move(b, Down, "Nowhere"));
            Assert.Equal(E_INVALIDARG, Move(b, Direct, "Plant.Boiler.Level"));
            // An empty or unknown node gives E_INVALIDARG and leaves the output string null.
            Assert.Null(ItemID(b, "", out int hr));
            Assert.Equal(E_INVALIDARG, hr);
            Assert.Null(ItemID(b, "Nothing", out hr));
            Assert.Equal(E_INVALIDARG, hr);
            Assert.Equal(E_INVALIDARG, Module1.BrowserGetBranchPosition(b, null));
            // Creating a browser with a null output pointer is refused.
            Assert.Equal(E_INVALIDARG, Module1.ServerCreateBrowse(host.Server->m_pServer, 0, null, null, null, null, null));

            int* errors;
            // Of the two filters, only the second attribute is rejected, in errors[1]. The browser
            // is still created and the call returns S_FALSE to flag the partial failure.
            uint[] attributes = { 13u, 2u };
            IAOSBrowser* filtered = NewBrowser(host, attributes, new[] { 1, 1 }, "Plant.*", &errors, out hr);
            Assert.Equal(S_FALSE, hr);
            Assert.Equal(0, errors[0]);
            Assert.Equal(E_INVALIDARG, errors[1]);

            // The output is seeded non-null. A count of 1 with null arrays is refused, the output
            // is set to null, and BrowserList still points at the last browser made.
            IOPCHDA_Browser* none = (IOPCHDA_Browser*)1;
            Assert.Equal(E_INVALIDARG, Module1.ServerCreateBrowse(host.Server->m_pServer, 1, null, null, null, &none, &errors));
            Assert.True(none == null);
            Assert.Equal((int)(nint)filtered, host.Server->BrowserList);
        }
    }

    /// <summary>
    /// Matches the native vtable entry the sink is called through: a this pointer and a cancel id,
    /// using stdcall.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CancelCompleteSlot(IntPtr self, uint cancelId);

    [Fact]
    public void AdvisedSinkGetsTheCallbacks()
    {
        uint received = 0;
        CancelCompleteSlot slot = (self, id) => { received = id; return 0; };
        // This is a fake sink: a 12-entry vtable with only slot 11 filled, and sink points at the
        // table pointer the way a COM object does. The plugin's CancelComplete is shown to arrive
        // through that slot.
        IntPtr* table = stackalloc IntPtr[12];
        table[11] = Marshal.GetFunctionPointerForDelegate(slot);
        IntPtr** sink = &table;
        using (ServerHost host = new ServerHost())
        {
            IAOSCP* cp = host.Server->m_pConnectionPoint;
            uint cookie;
            // Advise stores its cookie in AdviseCookie and wires the plugin's CancelComplete to
            // the sink, so CancelComplete(7) lands with id 7.
            Assert.Equal(0, Module1.ConnectionPointAdvise(cp, (IUnknown*)sink, &cookie));
            Assert.NotEqual(0u, cookie);
            Assert.Equal((int)cookie, host.Server->AdviseCookie);
            AppPlugin plugin = host.Plugin;
            plugin.CancelComplete(7);
            Assert.Equal(7u, received);

            // Only one sink is held at a time. A second Advise is refused, Unadvise with a wrong
            // cookie fails, the right cookie clears CancelComplete, and repeating that Unadvise
            // fails again.
            Assert.Equal(-2147220991, Module1.ConnectionPointAdvise(cp, (IUnknown*)sink, &cookie));
            Assert.Equal(-2147220992, Module1.ConnectionPointUnadvise(cp, cookie + 1));
            Assert.Equal(0, Module1.ConnectionPointUnadvise(cp, cookie));
            Assert.Null(plugin.CancelComplete);
            Assert.Equal(-2147220992, Module1.ConnectionPointUnadvise(cp, cookie));

            Assert.Equal(0, Module1.ConnectionPointAdvise(cp, (IUnknown*)sink, &cookie));
            Assert.NotNull(plugin.CancelComplete);
            // Releasing the server also drops the advised sink, which leaves CancelComplete null.
            Module1.ServerRelease(host.Server);
            host.Server = null;
            Assert.Null(plugin.CancelComplete);
        }

        // This keeps the delegate alive for as long as the native function pointer to it may be
        // used.
        GC.KeepAlive(slot);
    }

    [Fact]
    public void CancelOfAReadThePluginDoesNotHoldFails()
    {
        using (ServerHost host = new ServerHost())
        {
            // Cancelling an id for which the plugin holds no read gives E_FAIL.
            Assert.Equal(E_FAIL, Module1.AsyncReadCancel(host.Server->m_pAsyncRead, 5));
        }
    }

    [Fact]
    public void UpdateAnnotationAndPlaybackAreNotImplemented()
    {
        using (ServerHost host = new ServerHost())
        {
            int capabilities;
            // Every update, annotation and playback call tried here returns E_NOTIMPL.
            Assert.Equal(E_NOTIMPL, Module1.SyncUpdateQueryCapabilities(host.Server->m_pSyncUpdate, &capabilities));
            Assert.Equal(E_NOTIMPL, Module1.AsyncUpdateCancel(host.Server->m_pAsyncUpdate, 1));
            Assert.Equal(E_NOTIMPL, Module1.SyncAnnotationsQueryCapabilities(host.Server->m_pSyncAnnotations, &capabilities));
            Assert.Equal(E_NOTIMPL, Module1.AsyncAnnotationsCancel(host.Server->m_pAsyncAnnotations, 1));
            Assert.Equal(E_NOTIMPL, Module1.PlaybackCancel(host.Server->m_pPlayback, 1));
        }
    }

    [Fact]
    public void ValidateTimesTakesAbsoluteAndRelativeTimes()
    {
        // Absolute times use ftTime with bString left at 0. Nonzero values pass, and the
        // three-argument overload checks a start time alone.
        tagOPCHDA_TIME start = default, end = default;
        start.ftTime.dwLowDateTime = 1;
        end.ftTime.dwLowDateTime = 2;
        Assert.Equal(0, Module1.ValidateTimes(null, &start, &end, null));
        Assert.Equal(0, Module1.ValidateTimes(null, &start, null));

        // Relative strings are parsed into ftTime. NOW-1H to NOW spans one hour, with up to a
        // second allowed for the clock moving between the two readings.
        Assert.Equal(0, Relative("NOW-1H", "NOW", out long from, out long to));
        Assert.InRange(to - from, TimeSpan.TicksPerHour, TimeSpan.TicksPerHour + TimeSpan.TicksPerSecond);

        // Keywords are accepted in lower case and with spaces around operators. DAY falls on
        // midnight UTC, so DAY + 1D - 2H lies 22 hours after it. MONTH starts on day 1, YEAR+1Y
        // falls in next year, and WEEK starts on a Sunday.
        Assert.Equal(0, Relative("day", "DAY + 1D - 2H", out from, out to));
        Assert.Equal(0, from % TimeSpan.TicksPerDay);
        Assert.Equal(TimeSpan.TicksPerDay - 2 * TimeSpan.TicksPerHour, to - from);
        Assert.Equal(0, Relative("MONTH-1MO", "YEAR+1Y", out from, out to));
        Assert.Equal(1, DateTime.FromFileTimeUtc(from).Day);
        Assert.Equal(DateTime.UtcNow.Year + 1, DateTime.FromFileTimeUtc(to).Year);
        Assert.Equal(0, Relative("WEEK", "NOW+1W", out from, out to));
        Assert.Equal(DayOfWeek.Sunday, DateTime.FromFileTimeUtc(from).DayOfWeek);
    }

    [Fact]
    public void ValidateTimesRefusesBadTimes()
    {
        tagOPCHDA_TIME start = default, end = default;
        // Times that are both zero, a null start, or both null are all refused.
        Assert.Equal(E_INVALIDARG, Module1.ValidateTimes(null, &start, &end, null));
        Assert.Equal(E_INVALIDARG, Module1.ValidateTimes(null, null, &end, null));
        Assert.Equal(E_INVALIDARG, Module1.ValidateTimes(null, null, null));
        // A time with bString set but a null szTime is refused.
        start.bString = 1;
        Assert.Equal(E_INVALIDARG, Module1.ValidateTimes(null, &start, null));
        // An unknown unit, an unknown keyword, and an offset too large to represent all give
        // E_INVALIDARG.
        Assert.Equal(E_INVALIDARG, Relative("NOW", "NOW-1X", out _, out _));
        Assert.Equal(E_INVALIDARG, Relative("YESTERDAY", "NOW", out _, out _));
        Assert.Equal(E_INVALIDARG, Relative("NOW+99999Y", "NOW", out _, out _));
    }

    [Fact]
    public void EnumeratorsSkipWithinTheirListAndReset()
    {
        // The enumerators are built by hand on the module heap with a count of five and a 40-byte
        // list. Skip and Reset never read the list bytes here.
        IAOSEnumString* strings = (IAOSEnumString*)Module1.@new((uint)sizeof(IAOSEnumString));
        IAOSEnumConnectionPoints* points = (IAOSEnumConnectionPoints*)Module1.@new((uint)sizeof(IAOSEnumConnectionPoints));
        *strings = new IAOSEnumString { m_Count = 5, m_List = (int)(nint)Module1.@new(40) };
        *points = new IAOSEnumConnectionPoints { m_Count = 5, m_List = (int)(nint)Module1.@new(40) };

        // Skip returns S_OK only when the new position stays below m_Count. From 0, a skip of 2
        // gives 2, but a skip of 3 (reaching 5) and a skip of 9 both return S_FALSE and leave the
        // position at 2.
        Assert.Equal(0, Module1.EnumStringSkip(strings, 2));
        Assert.Equal(2, strings->m_Position);
        Assert.Equal(1, Module1.EnumStringSkip(strings, 3));
        Assert.Equal(1, Module1.EnumStringSkip(strings, 9));
        Assert.Equal(2, strings->m_Position);
        Assert.Equal(0, Module1.EnumStringReset(strings));
        Assert.Equal(0, strings->m_Position);
        Assert.Equal(0, Module1.EnumConnectionPointsSkip(points, 4));
        Assert.Equal(1, Module1.EnumConnectionPointsSkip(points, 1));
        Assert.Equal(0, Module1.EnumConnectionPointsReset(points));
        Assert.Equal(0, points->m_Position);

        // Destruct zeroes both the list and the count, after which even Skip(0) returns S_FALSE.
        Module1.DestructEnumString(strings);
        Assert.True(strings->m_List == 0 && strings->m_Count == 0);
        Assert.Equal(1, Module1.EnumStringSkip(strings, 0));
        Module1.DeleteEnumString(strings, 1);
        Module1.DeleteEnumConnectionPoints(points, 1);
    }

    [Fact]
    public void TextAndGuidHelpers()
    {
        fixed (char* text = "\u00e9t\u00e9", empty = "", ascii = "abc", even = "abcd")
        {
            // WSTRtoSTR converts UTF-16 into a new UTF-8 buffer that the caller frees with delete,
            // so é becomes C3 A9. Empty or null input gives null.
            sbyte* utf8 = Module1.WSTRtoSTR((sbyte*)text);
            Assert.Equal(new byte[] { 0xC3, 0xA9, (byte)'t', 0xC3, 0xA9, 0 }, Bytes(utf8, 6));
            Module1.delete(utf8);
            Assert.True(Module1.WSTRtoSTR((sbyte*)empty) == null);
            Assert.True(Module1.WSTRtoSTR(null) == null);

            sbyte* ansi = stackalloc sbyte[8];
            // With a third argument of 0 the whole string converts. A value of 2 for the
            // three-character text, or 4 for the four-character text, gives E_FAIL.
            Assert.Equal(0, Module1.UcToAnsi(ascii, ansi, 0));
            Assert.Equal("abc", new string(ansi));
            Assert.Equal(E_FAIL, Module1.UcToAnsi(ascii, ansi, 2));
            Assert.Equal(0, Module1.UcToAnsi(even, ansi, 0));
            Assert.Equal("abcd", new string(ansi));
            Assert.Equal(E_FAIL, Module1.UcToAnsi(even, ansi, 4));
        }

        Guid one = Guid.NewGuid(), same = one, other = Guid.NewGuid();
        // Managed Guids are passed as the native _GUID layout. The result is 1 when the two match
        // and 0 otherwise.
        Assert.Equal(1, Module1.GuidEquals((_GUID*)&one, (_GUID*)&same));
        Assert.Equal(0, Module1.GuidEquals((_GUID*)&one, (_GUID*)&other));
    }

    /// <summary>
    /// Counts calls to the exit callback registered below. The method is static so that
    /// &amp;CountExit gives a plain function pointer.
    /// </summary>
    private static int exitCalls;

    private static void CountExit()
    {
        exitCalls++;
    }

    [Fact]
    public void ModuleStartsAndRunsItsExitWorkOnce()
    {
        LanguageSupport support;
        // Initialize runs against a LanguageSupport that is built and torn down around it. It
        // leaves Initialized at 1 and the startup flag set.
        Module1.ConstructLanguageSupport(&support);
        Module1.Initialize(&support);
        Module1.DestructLanguageSupport(&support);
        Assert.Equal(1, Module1.Initialized);
        Assert.True(Module1.ReadStartupFlag());
        // The registered exit work runs on the first domain-unload event. The second event adds
        // nothing, so exitCalls stays at 1 and Initialized drops to 0.
        Module1._atexit_m_appdomain(&CountExit);

        exitCalls = 0;
        Module1.OnDomainUnload(null, EventArgs.Empty);
        Module1.OnDomainUnload(null, EventArgs.Empty);
        Assert.Equal(1, exitCalls);
        Assert.Equal(0, Module1.Initialized);
    }

    private static IAOSBrowser* NewBrowser(ServerHost host)
    {
        IOPCHDA_Browser* browser;
        // A browser with no filters is created with a count of zero and null arrays. The result is
        // cast to the implementation struct that the browser functions take.
        Assert.Equal(0, Module1.ServerCreateBrowse(host.Server->m_pServer, 0, null, null, null, &browser, null));
        return (IAOSBrowser*)browser;
    }

    private static IAOSBrowser* NewBrowser(ServerHost host, uint[] attributes, int[] operators, string filter,
        int** errors, out int hr)
    {
        // Every filter slot gets the same string as a VARIANT, one per attribute. The operators
        // array must be at least as long, because both arrays share the attribute count.
        tagVARIANT* filters = stackalloc tagVARIANT[attributes.Length];
        for (int i = 0; i < attributes.Length; i++)
        {
            Marshal.GetNativeVariantForObject(filter, (IntPtr)(filters + i));
        }

        IOPCHDA_Browser* browser;
        fixed (uint* a = attributes)
        fixed (int* o = operators)
        {
            hr = Module1.ServerCreateBrowse(host.Server->m_pServer, (uint)attributes.Length, a, o, filters, &browser, errors);
        }

        return (IAOSBrowser*)browser;
    }

    private static int Move(IAOSBrowser* b, BrowseDirection direction, string branch)
    {
        // Using fixed on a null string gives a null pointer, which is what Up is given.
        fixed (char* text = branch)
        {
            return Module1.BrowserChangeBrowsePosition(b, (int)direction, text);
        }
    }

    private static string Position(IAOSBrowser* b)
    {
        char* text;
        Assert.Equal(0, Module1.BrowserGetBranchPosition(b, &text));
        return Take(text);
    }

    private static string ItemID(IAOSBrowser* b, string node, out int hr)
    {
        char* text = null;
        fixed (char* name = node)
        {
            hr = Module1.BrowserGetItemID(b, name, &text);
        }

        return text == null ? null : Take(text);
    }

    /// <summary>
    /// Copies the server's string into a managed one, then frees the native buffer with
    /// FreeHGlobal, so each caller hands ownership over here.
    /// </summary>
    private static string Take(char* text)
    {
        string s = new string(text);
        Marshal.FreeHGlobal((IntPtr)text);
        return s;
    }

    private static int Relative(string from, string to, out long fromTime, out long toTime)
    {
        tagOPCHDA_TIME start = default, end = default;
        fixed (char* a = from, b = to)
        {
            // Both times are marked as strings. After ValidateTimes runs, the two FILETIME halves
            // are joined into one 64-bit value in the form that DateTime.FromFileTimeUtc reads.
            start.bString = end.bString = 1;
            start.szTime = a;
            end.szTime = b;
            int hr = Module1.ValidateTimes(null, &start, &end, null);
            fromTime = ((long)start.ftTime.dwHighDateTime << 32) | start.ftTime.dwLowDateTime;
            toTime = ((long)end.ftTime.dwHighDateTime << 32) | end.ftTime.dwLowDateTime;
            return hr;
        }
    }

    private static byte[] Bytes(sbyte* p, int n)
    {
        byte[] bytes = new byte[n];
        Marshal.Copy((IntPtr)p, bytes, 0, n);
        return bytes;
    }

    /// <summary>
    /// Not inlined, so the strong reference from Target lives only in this frame and does not keep
    /// the plugin alive in the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool Running(WeakReference plugin)
    {
        return ((AppPlugin)plugin.Target).Running;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference Weak(int handle)
    {
        return new WeakReference(GCHandle.FromIntPtr((IntPtr)handle).Target);
    }
}
