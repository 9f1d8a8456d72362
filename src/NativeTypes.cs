/*
 * Gives the server's objects fixed shapes. PELBEDORServer keeps its counters and handles at low
 * offsets and one pointer per interface sub-object from offset 120 on. Each sub-object is a struct
 * whose only field points back to its server. Browsers, the connection point and the enumerators
 * refer to other objects through int fields, which Module1 casts through nint to and from
 * pointers.
 */
using System;
using System.Runtime.InteropServices;

// Native types of the server, laid out at the offsets that Module1 reads. Types that the code only
// points to are empty.

internal struct HWND__ { }
internal struct HINSTANCE__ { }
internal struct HICON__ { }
internal struct HKEY__ { }
internal struct _RTL_CRITICAL_SECTION { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct _EXCEPTION_POINTERS { }
internal struct _s__ThrowInfo { }
internal struct tagWNDCLASSA { }
internal struct _SYSTEMTIME { }
internal struct IUnknown { }
internal struct IClassFactory { }
internal struct IConnectionPoint { }
internal struct IConnectionPointContainer { }
internal struct IEnumConnectionPoints { }
internal struct IEnumString { }
internal struct IOPCHDA_Server { }
internal struct IOPCHDA_Browser { }
internal struct IOPCHDA_SyncRead { }
internal struct IOPCHDA_AsyncRead { }
internal struct IOPCHDA_SyncUpdate { }
internal struct IOPCHDA_AsyncUpdate { }
internal struct IOPCHDA_SyncAnnotations { }
internal struct IOPCHDA_AsyncAnnotations { }
internal struct IOPCHDA_Playback { }
internal struct tagOPCHDA_ANNOTATION { }
internal struct IAOSCOMN { }
internal struct IAOSBrowser { }

internal struct _bstr_t
{
    internal struct Data_t { }
}

internal struct _variant_t
{
    public tagVARIANT v;
}

/// <summary>
/// Same 16-byte layout as System.Guid, which lets NewServer copy the callback IID by casting a Guid
/// pointer to this type.
/// </summary>
internal unsafe struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public fixed byte Data4[8];
}

/// <summary>
/// The two 32-bit halves of a FILETIME, a count of 100-ns ticks since 1601 UTC. ResolveTime joins
/// them with a shift of 32 and splits them the same way.
/// </summary>
internal struct _FILETIME
{
    public uint dwLowDateTime;
    public uint dwHighDateTime;
}

/// <summary>
/// Mirrors the MSG that GetMessage fills, with the point split into ptX and ptY.
/// </summary>
internal unsafe struct tagMSG
{
    public HWND__* hwnd;
    public uint message;
    public nuint wParam;
    public nint lParam;
    public uint time;
    public int ptX;
    public int ptY;
}

/// <summary>
/// vt tags the value's type, and the two pointer-size words hold the value itself, so the struct
/// has the native VARIANT's size on 32- and 64-bit. That is what Marshal.GetNativeVariantForObject
/// writes into.
/// </summary>
public struct tagVARIANT
{
    public ushort vt;
    public ushort wReserved1;
    public ushort wReserved2;
    public ushort wReserved3;
    public IntPtr data;
    public IntPtr record;
}

internal unsafe struct IMalloc
{
    // Alloc is slot 3 of the table, Free slot 5.
    public void** lpVtbl;
}

/// <summary>
/// bString selects the form. When it is zero, ftTime is the time as given; otherwise ResolveTime
/// parses szTime and overwrites ftTime.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal unsafe struct tagOPCHDA_TIME
{
    [FieldOffset(0)] public int bString;
    [FieldOffset(8)] public _FILETIME ftTime;
    [FieldOffset(16)] public char* szTime;
}

/// <summary>
/// Only the fields that Module1 uses are declared. NewServer zeroes the whole struct before setting
/// any field, so every field not set there starts at 0.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public unsafe struct PELBEDORServer
{
    [FieldOffset(40)] public int mRefCnt;
    /// <summary>
    /// NewServer starts this at 0x800.
    /// </summary>
    [FieldOffset(44)] public int LCID;
    [FieldOffset(56)] public int PluginHandle;
    /// <summary>
    /// 0 means no data callback is advised. ConnectionPointUnadvise treats 0 as no connection and
    /// resets the field to 0 after a successful unadvise.
    /// </summary>
    [FieldOffset(60)] public int AdviseCookie;
    // The head of the browser list, kept as a 32-bit pointer.
    [FieldOffset(116)] public int BrowserList;
    [FieldOffset(120)] internal AOSCOMN* m_pCommon;
    [FieldOffset(128)] internal IAOSServer* m_pServer;
    [FieldOffset(136)] internal IAOSSRead* m_pSyncRead;
    [FieldOffset(144)] internal IAOSARead* m_pAsyncRead;
    [FieldOffset(152)] internal IAOSSUpdate* m_pSyncUpdate;
    [FieldOffset(160)] internal IAOSAUpdate* m_pAsyncUpdate;
    [FieldOffset(168)] internal IAOSSAnnotations* m_pSyncAnnotations;
    [FieldOffset(176)] internal IAOSAAnnotations* m_pAsyncAnnotations;
    [FieldOffset(184)] internal IAOSPlayback* m_pPlayback;
    [FieldOffset(192)] internal IAOSCPC* m_pConnectionPointContainer;
    [FieldOffset(200)] public IAOSCP* m_pConnectionPoint;
}

/// <summary>
/// Each sub-object is a pointer-size block from NewSubObject whose one field is its server. The
/// Destruct methods for these sub-objects set that field back to null.
/// </summary>
internal unsafe struct AOSCOMN { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSServer { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSSRead { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSARead { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSSUpdate { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSAUpdate { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSSAnnotations { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSAAnnotations { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSPlayback { public PELBEDORServer* m_pOPCHDAServer; }
internal unsafe struct IAOSCPC { public PELBEDORServer* m_pOPCHDAServer; }

/// <summary>
/// Laid out sequentially. ServerCreateBrowse zeroes the browser and then sets mRefCnt to 1 and
/// fills m_pServer and m_pNext.
/// </summary>
internal unsafe struct PELBEDORBrowser
{
    public int mRefCnt;
    /// <summary>
    /// Stays 0 until a plug-in browser is attached, and DestructBrowser releases the handle only
    /// when it is nonzero.
    /// </summary>
    public int BrowserHandle;
    public PELBEDORServer* m_pServer;
    // The next browser of the server's list, kept as a 32-bit pointer.
    public int m_pNext;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct IAOSCP
{
    [FieldOffset(8)] public int mRefCnt;
    /// <summary>
    /// A copy of IID_IOPCHDA_DataCallback. ConnectionPointClosed compares it to decide whether to
    /// unadvise.
    /// </summary>
    [FieldOffset(12)] internal _GUID iid;
    // The owning server, kept as a 32-bit pointer.
    [FieldOffset(28)] public int m_pOwner;
    /// <summary>
    /// Null while no sink is advised. Advise refuses a second sink while this is set.
    /// </summary>
    [FieldOffset(32)] internal IUnknown* m_pSink;
}

[StructLayout(LayoutKind.Explicit)]
internal struct IAOSEnumConnectionPoints
{
    [FieldOffset(12)] public int m_Position;
    [FieldOffset(16)] public int m_Count;
    /// <summary>
    /// Address of the enumerator's array. The Destruct methods free it and then zero all three
    /// fields.
    /// </summary>
    [FieldOffset(20)] public int m_List;
}

[StructLayout(LayoutKind.Explicit)]
internal struct IAOSEnumString
{
    [FieldOffset(12)] public int m_Position;
    [FieldOffset(16)] public int m_Count;
    [FieldOffset(20)] public int m_List;
}

internal struct OPCHDAClassFactory
{
    /// <summary>
    /// Main sets this to 1 after InitClassFactory, and that one reference is released after the
    /// message loop ends.
    /// </summary>
    public int mRefCnt;
}
