/*
 * Hosts the OPC HDA server as a local COM server. Main initialises the module, COM and the task
 * allocator, registers one class factory and pumps messages until the loop ends, then unregisters,
 * releases the factory and uninitialises COM. Each server from ClassFactoryCreateInstance owns a
 * plug-in handle, one back-pointing sub-object per interface and a connection point. Browsers made
 * by ServerCreateBrowse are pushed onto the server's list and unlink themselves when destroyed.
 * ResolveTime turns relative time text into a FILETIME, and WSTRClone copies wide text into
 * IMalloc memory.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HDAPlugin;

internal unsafe partial class Module1
{
    internal static uint TimerID;
    internal static uint m_dwThread;
    internal static uint mRegisterID;
    /// <summary>
    /// NewServer adds one for each server it creates.
    /// </summary>
    internal static uint objectCount;
    internal static uint lockCount;
    // The last reference count that ServerRelease reported.
    internal static int lastReleaseCount;
    internal static IMalloc* pIMalloc;
    // The one error text that GetErrorString hands out.
    internal static char* pErrorString =
        (char*)Marshal.StringToHGlobalUni("The OPC HDA server could not complete the call.");
    /// <summary>
    /// Registered by Main and looked up by clients through CoGetClassObject.
    /// </summary>
    internal static Guid CLSID_OPCHDAServer = new Guid("6E0B3C52-58A4-4E3F-9C2D-7A1B5E8F0D41");
    /// <summary>
    /// Stored into each server's connection point and matched by ConnectionPointClosed.
    /// </summary>
    internal static Guid IID_IOPCHDA_DataCallback = new Guid("1F1217B9-DEE0-11D2-A5E5-000086339399");

    /// <summary>
    /// The whole text must match, in any case and with free spacing. Group 1 is the keyword and
    /// group 2 the run of signed offsets, so "DAY -1H +30M" gives DAY and " -1H +30M". MO is listed
    /// before M, so "2MO" reads as months.
    /// </summary>
    private static readonly Regex RelativeTime = new Regex(
        @"^\s*(NOW|SECOND|MINUTE|HOUR|DAY|WEEK|MONTH|YEAR)((?:\s*[+-]\s*\d+\s*(?:MO|S|M|H|D|W|Y))*)\s*$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Rescans group 2 one offset at a time, giving sign, digits and unit. MO is again tried before
    /// M.
    /// </summary>
    private static readonly Regex RelativeOffset = new Regex(@"([+-])\s*(\d+)\s*(MO|S|M|H|D|W|Y)",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The local server's start: it registers the class factory and runs the message loop until
    /// OPCHDAServerUnload posts WM_QUIT.
    /// </summary>
    internal static void Main(string[] args)
    {
        // The language support is destroyed in finally, even when Initialize throws.
        LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            Initialize(&languageSupport);
        }
        finally
        {
            DestructLanguageSupport(&languageSupport);
        }

        InitCOMForThread();
        fixed (IMalloc** ppMalloc = &pIMalloc)
        {
            _ = CoGetMalloc(1, ppMalloc);
        }

        m_dwThread = GetCurrentThreadId();
        // The factory is created with its reference count set to 1, and that reference is released
        // after the loop.
        OPCHDAClassFactory* factory = (OPCHDAClassFactory*)@new((uint)sizeof(OPCHDAClassFactory));
        InitClassFactory((IClassFactory*)factory);
        factory->mRefCnt = 1;
        // CLSCTX_LOCAL_SERVER (4), REGCLS_MULTIPLEUSE (1).
        fixed (Guid* clsid = &CLSID_OPCHDAServer)
        fixed (uint* registerId = &mRegisterID)
        {
            _ = CoRegisterClassObject((_GUID*)clsid, (IUnknown*)factory, 4u, 1u, registerId);
        }

        tagMSG msg;
        // GetMessage returns 0 on WM_QUIT and -1 on error, so the > 0 test ends the loop in both
        // cases.
        while (GetMessage(&msg, null, 0, 0) > 0)
        {
            _ = TranslateMessage(&msg);
            _ = DispatchMessage(&msg);
        }

        // The registration is revoked before the factory's reference is dropped, and COM is
        // uninitialised last.
        _ = Unregister();
        _ = ClassFactoryRelease(factory);
        CoUninitialize();
    }

    /// <summary>
    /// riid is never read, so any requested interface gets the server pointer. ppvObject must be
    /// non-null, and the server's one initial reference belongs to the caller.
    /// </summary>
    internal static int ClassFactoryCreateInstance(OPCHDAClassFactory* c, IUnknown* pUnkOuter, _GUID* riid, void** ppvObject)
    {
        // CLASS_E_NOAGGREGATION
        if (pUnkOuter != null)
        {
            return -2147221232;
        }

        *ppvObject = NewServer();
        return 0;
    }

    /// <summary>
    /// Zeroes the server and sets its count and locale. It then takes a plug-in handle and gives
    /// every interface its own sub-object pointing back to the server, initialised by the matching
    /// Init call. Last it builds the connection point, which carries its own count of 1, the
    /// callback IID and the owner as an int.
    /// </summary>
    internal static PELBEDORServer* NewServer()
    {
        PELBEDORServer* s = (PELBEDORServer*)@new((uint)sizeof(PELBEDORServer));
        memset(s, 0, (uint)sizeof(PELBEDORServer));
        s->mRefCnt = 1;
        s->LCID = 0x800;
        s->PluginHandle = AppWrapper.NewPlugin((int)PluginUse.Server);
        s->m_pCommon = (AOSCOMN*)InitUnknown((IUnknown*)NewSubObject(s));
        s->m_pServer = (IAOSServer*)InitServerInterface((IOPCHDA_Server*)NewSubObject(s));
        s->m_pSyncRead = (IAOSSRead*)InitSyncRead((IOPCHDA_SyncRead*)NewSubObject(s));
        s->m_pAsyncRead = (IAOSARead*)InitAsyncRead((IOPCHDA_AsyncRead*)NewSubObject(s));
        s->m_pSyncUpdate = (IAOSSUpdate*)InitSyncUpdate((IOPCHDA_SyncUpdate*)NewSubObject(s));
        s->m_pAsyncUpdate = (IAOSAUpdate*)InitAsyncUpdate((IOPCHDA_AsyncUpdate*)NewSubObject(s));
        s->m_pSyncAnnotations = (IAOSSAnnotations*)InitSyncAnnotations((IOPCHDA_SyncAnnotations*)NewSubObject(s));
        s->m_pAsyncAnnotations =
            (IAOSAAnnotations*)InitAsyncAnnotations((IOPCHDA_AsyncAnnotations*)NewSubObject(s));
        s->m_pPlayback = (IAOSPlayback*)InitPlayback((IOPCHDA_Playback*)NewSubObject(s));
        s->m_pConnectionPointContainer =
            (IAOSCPC*)InitConnectionPointContainer((IConnectionPointContainer*)NewSubObject(s));

        IAOSCP* cp = (IAOSCP*)@new((uint)sizeof(IAOSCP));
        memset(cp, 0, (uint)sizeof(IAOSCP));
        cp->mRefCnt = 1;
        fixed (Guid* iid = &IID_IOPCHDA_DataCallback)
        {
            cp->iid = *(_GUID*)iid;
        }

        cp->m_pOwner = (int)(nint)s;
        InitConnectionPoint((IConnectionPoint*)cp);
        s->m_pConnectionPoint = cp;
        objectCount += 1u;
        return s;
    }

    // A sub-object holds only the pointer back to its server.
    private static void* NewSubObject(PELBEDORServer* s)
    {
        PELBEDORServer** p = (PELBEDORServer**)@new((uint)sizeof(PELBEDORServer*));
        *p = s;
        return p;
    }

    /// <summary>
    /// Signals shutdown to the plug-in first and releases the connection point, then frees every
    /// sub-object. The plug-in handle is released last, after all the sub-objects that refer to it
    /// are gone.
    /// </summary>
    internal static void DestructServer(PELBEDORServer* c)
    {
        AppWrapper.mciShutdownSignal(c->PluginHandle);
        _ = ConnectionPointRelease(c->m_pConnectionPoint);
        _ = DeleteCommon((IAOSCOMN*)c->m_pCommon, 1u);
        _ = DeleteServerInterface(c->m_pServer, 1u);
        _ = DeleteSyncRead(c->m_pSyncRead, 1u);
        _ = DeleteAsyncRead(c->m_pAsyncRead, 1u);
        _ = DeleteSyncUpdate(c->m_pSyncUpdate, 1u);
        _ = DeleteAsyncUpdate(c->m_pAsyncUpdate, 1u);
        _ = DeleteSyncAnnotations(c->m_pSyncAnnotations, 1u);
        delete(c->m_pAsyncAnnotations);
        _ = DeletePlayback(c->m_pPlayback, 1u);
        _ = DeleteConnectionPointContainer(c->m_pConnectionPointContainer, 1u);
        AppWrapper.ReleasePlugin(c->PluginHandle);
    }

    /// <summary>
    /// This and the other sub-object destructors below only clear the back pointer to the server;
    /// none of them frees memory.
    /// </summary>
    internal static void DestructConnectionPointContainer(IAOSCPC* c)
    {
        c->m_pOPCHDAServer = null;
    }

    internal static void DestructSyncRead(IAOSSRead* c)
    {
        c->m_pOPCHDAServer = null;
    }

    internal static void DestructAsyncRead(IAOSARead* c)
    {
        c->m_pOPCHDAServer = null;
    }

    internal static void DestructSyncUpdate(IAOSSUpdate* c)
    {
        c->m_pOPCHDAServer = null;
    }

    internal static void DestructAsyncUpdate(IAOSAUpdate* c)
    {
        c->m_pOPCHDAServer = null;
    }

    internal static void DestructSyncAnnotations(IAOSSAnnotations* c)
    {
        c->m_pOPCHDAServer = null;
    }

    internal static void DestructPlayback(IAOSPlayback* c)
    {
        c->m_pOPCHDAServer = null;
    }

    /// <summary>
    /// IAOSCOMN declares no fields, so the pointer is cast to AOSCOMN to reach the back pointer.
    /// </summary>
    internal static void DestructCommon(IAOSCOMN* c)
    {
        ((AOSCOMN*)c)->m_pOPCHDAServer = null;
    }

    internal static void DestructServerInterface(IAOSServer* c)
    {
        c->m_pOPCHDAServer = null;
    }

    /// <summary>
    /// Links the new browser into the server's list before BrowserInit runs, so when init fails
    /// with a negative HRESULT the release unlinks it again through DestructBrowser. In that case
    /// *pphBrowser is null. Success codes such as S_FALSE keep the browser and are passed on to the
    /// caller.
    /// </summary>
    internal static int ServerCreateBrowse(IAOSServer* c, uint dwCount, uint* pdwAttrID, int* pOperator,
       tagVARIANT* vFilter, IOPCHDA_Browser** pphBrowser, int** ppErrors)
    {
        if (pphBrowser == null)
        {
            return -2147024809;
        }

        PELBEDORServer* s = c->m_pOPCHDAServer;
        PELBEDORBrowser* b = (PELBEDORBrowser*)@new((uint)sizeof(PELBEDORBrowser));
        memset(b, 0, (uint)sizeof(PELBEDORBrowser));
        b->mRefCnt = 1;
        InitBrowserInterface((IOPCHDA_Browser*)b);
        b->m_pServer = s;
        b->m_pNext = s->BrowserList;
        s->BrowserList = (int)(nint)b;
        int hr = BrowserInit((IAOSBrowser*)b, dwCount, pdwAttrID, pOperator, vFilter, ppErrors);
        if (hr < 0)
        {
            _ = BrowserRelease((IAOSBrowser*)b);
            b = null;
        }

        *pphBrowser = (IOPCHDA_Browser*)b;
        return hr;
    }

    internal static void DestructBrowser(IAOSBrowser* c)
    {
        PELBEDORBrowser* b = (PELBEDORBrowser*)c;
        // link points at the int field that holds the current node, first the list head and then
        // each browser's m_pNext. Writing through it unlinks without a special case for the head.
        // For head → B2 → B1 → 0, removing B1 moves link to B2's m_pNext and stores 0 there. A
        // browser not in the list leaves the list unchanged.
        int* link = &b->m_pServer->BrowserList;
        while (*link != 0 && *link != (int)(nint)b)
        {
            link = &((PELBEDORBrowser*)(nint)(*link))->m_pNext;
        }

        if (*link != 0)
        {
            *link = b->m_pNext;
        }

        if (b->BrowserHandle != 0)
        {
            AppWrapper.ReleaseBrowser(b->BrowserHandle);
        }
    }

    /// <summary>
    /// The sink is stored first, and the cookie then comes from ServerAdvise for this point's
    /// owner.
    /// </summary>
    internal static int ConnectionPointAdvise(IAOSCP* c, IUnknown* pUnkSink, uint* pdwCookie)
    {
        // CONNECT_E_ADVISELIMIT: the point holds one sink at a time.
        if (c->m_pSink != null)
        {
            return -2147220991;
        }

        c->m_pSink = pUnkSink;
        *pdwCookie = (uint)ServerAdvise((PELBEDORServer*)(nint)c->m_pOwner, c);
        return 0;
    }

    internal static int ConnectionPointUnadvise(IAOSCP* c, uint dwCookie)
    {
        // A stored cookie of 0 never matches, and any other cookie must match it exactly. A
        // rejected call leaves the sink and the cookie untouched.
        PELBEDORServer* s = (PELBEDORServer*)(nint)c->m_pOwner;
        // CONNECT_E_NOCONNECTION
        if (s->AdviseCookie == 0 || (uint)s->AdviseCookie != dwCookie)
        {
            return -2147220992;
        }

        _ = ServerUnadvise(s);
        c->m_pSink = null;
        s->AdviseCookie = 0;
        return 0;
    }

    /// <summary>
    /// Drops the sink pointer without calling anything on it.
    /// </summary>
    internal static void DestructConnectionPoint(IAOSCP* c)
    {
        c->m_pSink = null;
    }

    /// <summary>
    /// The connection point is going away: a data callback still advised to its owner is
    /// unadvised, so the plug-in stops calling into the freed point.
    /// </summary>
    internal static void ConnectionPointClosed(int owner, _GUID* iid)
    {
        PELBEDORServer* s = (PELBEDORServer*)(nint)owner;
        fixed (Guid* dataCallback = &IID_IOPCHDA_DataCallback)
        {
            // Unadvises only for the data callback IID and only while a cookie is set;
            // AdviseCookie itself is left as it is.
            if (GuidEquals(iid, (_GUID*)dataCallback) != 0 && s->AdviseCookie != 0)
            {
                _ = ServerUnadvise(s);
            }
        }
    }

    internal static void DestructEnumConnectionPoints(IAOSEnumConnectionPoints* c)
    {
        // Zeroing the fields after the delete leaves the enumerator empty.
        delete((void*)(nint)c->m_List);
        c->m_List = 0;
        c->m_Count = 0;
        c->m_Position = 0;
    }

    internal static void DestructEnumString(IAOSEnumString* c)
    {
        delete((void*)(nint)c->m_List);
        c->m_List = 0;
        c->m_Count = 0;
        c->m_Position = 0;
    }

    /// <summary>
    /// Passes the cancel id to the plug-in and returns the plug-in's result unchanged.
    /// </summary>
    internal static int AsyncReadCancel(IAOSARead* c, uint dwCancelID)
    {
        return AppWrapper.mciCancelAsyncRead(c->m_pOPCHDAServer->PluginHandle, dwCancelID);
    }

    /// <summary>
    /// Resolves an OPC HDA time into its FILETIME. A time given as text is relative: a keyword
    /// (NOW, or the start of the current SECOND, MINUTE, HOUR, DAY, WEEK, MONTH or YEAR, in UTC)
    /// followed by offsets such as -1H or +30M. The result is 1 when the time is usable, else 0.
    /// </summary>
    internal static int ResolveTime(PELBEDORServer* c, tagOPCHDA_TIME* time)
    {
        // With bString 0, ftTime is taken as given and counted as usable.
        if (time->bString == 0)
        {
            return 1;
        }

        // A null szTime and text that fails to match the pattern both give 0.
        Match match = time->szTime == null ? null : RelativeTime.Match(new string(time->szTime));
        if (match == null || !match.Success)
        {
            return 0;
        }

        _FILETIME now;
        _ = CoFileTimeNow(&now);
        // The base time is the current UTC time from CoFileTimeNow. NOW skips the switch and keeps
        // it exactly.
        DateTime t = DateTime.FromFileTimeUtc(((long)now.dwHighDateTime << 32) | now.dwLowDateTime);
        // Truncation removes the remainder of ticks below the unit. At 10:47:12, HOUR gives
        // 10:00:00, and the offsets -1H +30M then give 09:30:00.
        switch (match.Groups[1].Value.ToUpperInvariant())
        {
            case "SECOND": t = t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond)); break;
            case "MINUTE": t = t.AddTicks(-(t.Ticks % TimeSpan.TicksPerMinute)); break;
            case "HOUR": t = t.AddTicks(-(t.Ticks % TimeSpan.TicksPerHour)); break;
            case "DAY": t = t.Date; break;
            // DayOfWeek counts from Sunday as 0, so WEEK goes back to Sunday 00:00. A Wednesday
            // (3) steps back 3 days.
            case "WEEK": t = t.Date.AddDays(-(int)t.DayOfWeek); break;
            case "MONTH": t = new DateTime(t.Year, t.Month, 1, 0, 0, 0, DateTimeKind.Utc); break;
            case "YEAR": t = new DateTime(t.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc); break;
        }

        try
        {
            foreach (Match offset in RelativeOffset.Matches(match.Groups[2].Value))
            {
                // Sign and digits are joined before parsing, so "- 15" becomes -15. Digits beyond
                // the int range throw OverflowException, and so do shifts past the DateTime range.
                // A result before 1601 makes ToFileTimeUtc throw ArgumentOutOfRangeException.
                // Every one of these ends with 0.
                int n = int.Parse(offset.Groups[1].Value + offset.Groups[2].Value, CultureInfo.InvariantCulture);
                switch (offset.Groups[3].Value.ToUpperInvariant())
                {
                    case "S": t = t.AddSeconds(n); break;
                    case "M": t = t.AddMinutes(n); break;
                    case "H": t = t.AddHours(n); break;
                    case "D": t = t.AddDays(n); break;
                    case "W": t = t.AddDays(7.0 * n); break;
                    case "MO": t = t.AddMonths(n); break;
                    case "Y": t = t.AddYears(n); break;
                }
            }

            // Splits the 64-bit tick count into its low and high 32-bit halves.
            long ft = t.ToFileTimeUtc();
            time->ftTime.dwLowDateTime = (uint)ft;
            time->ftTime.dwHighDateTime = (uint)(ft >> 32);
        }
        catch (Exception e) when (e is OverflowException || e is ArgumentOutOfRangeException)
        {
            return 0;
        }

        return 1;
    }

    /// <summary>
    /// A copy of the wide text in memory from the IMalloc's Alloc (slot 3).
    /// </summary>
    internal static char* WSTRClone(char* text, IMalloc* malloc)
    {
        // The size is in bytes and includes the terminator, so "abc" needs (3 + 1) * 2 = 8. text
        // must be non-null and null-terminated.
        uint size = (wcslen(text) + 1u) * 2u;
        // Calls Alloc through slot 3 of the table, passing the IMalloc itself as the first
        // argument.
        char* copy = (char*)((delegate* unmanaged[Stdcall]<IMalloc*, nuint, void*>)malloc->lpVtbl[3])(malloc, size);
        // If Alloc returns null, nothing is copied and null is returned.
        if (copy != null)
        {
            _ = memcpy(copy, text, size);
        }

        return copy;
    }
}
