/*
 * Exposes managed plugin and browser objects to native callers as integer handles. Each New* call
 * keeps an object alive with GCHandle.Alloc and returns the handle's pointer as an int. The other
 * static methods turn that int back into the GCHandle to reach the object, and ReleasePlugin,
 * ReleaseBrowser and Unadvise free it. Advise wraps a plugin in an AppCallback that hands the
 * plugin six delegates; when the plugin invokes them, AppCallback forwards the results through the
 * COM vtable of the client sink held by the native owner. A handle must come from the matching
 * New* or Advise call and must not be used after it is freed.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using HDAPlugin;

public class AppWrapper
{
    public AppPlugin m_drv;

    /// <summary>
    /// mode is cast straight to PluginUse, so an int outside the named values still converts
    /// without error.
    /// </summary>
    public static int NewPlugin(int mode)
    {
        AppPlugin obj = null;
        int handle;
        IntPtr ptr;
        PluginUse m = (PluginUse)(mode);

        obj = new AppPlugin(m);
        // GCHandle.Alloc makes a normal handle that keeps obj alive until ReleasePlugin frees it;
        // the int returned is that handle's IntPtr value.
        ptr = (IntPtr)GCHandle.Alloc(obj);
        handle = (int)ptr;

        return handle;
    }

    /// <summary>
    /// After Free the plugin can be collected, and PluginHnd must not be passed to any other method
    /// of this class.
    /// </summary>
    public static void ReleasePlugin(int PluginHnd)
    {
        IntPtr ptr = new IntPtr(PluginHnd);
        GCHandle handle = (GCHandle)ptr;
        

        handle.Free();
    }

    /// <summary>
    /// ownerServer and owner are kept as raw pointers by the callback and dereferenced on each
    /// forwarded event, so they must stay valid until Unadvise.
    /// </summary>
    public static unsafe int Advise(int PluginHnd, PELBEDORServer* ownerServer, IAOSCP* owner)
    {
        AppCallback obj = null;
        AppPlugin plugin = null;

        IntPtr ptr;
        int handle;

        IntPtr ptr2 = new IntPtr(PluginHnd);
        GCHandle handle2 = (GCHandle)ptr2;
        
        plugin = (AppPlugin)handle2.Target;
        
        // The constructor passes its delegates to the plugin through DefineCallbacks, so the
        // plugin is wired to this callback before its handle is even allocated.
        obj = new AppCallback(plugin, ownerServer, owner);

        // The callback object gets its own handle so its delegates stay reachable while the plugin
        // calls them; Unadvise frees this handle.
        ptr = (IntPtr)GCHandle.Alloc(obj);
        handle = (int)ptr;

        return handle;
    }

    public static int Unadvise(int PluginHnd, int CallbackHnd)
    {
        AppPlugin obj = null;

        IntPtr ptr = new IntPtr(PluginHnd);
        GCHandle handle1 = (GCHandle)ptr;
        
        obj = (AppPlugin)handle1.Target;
        // The plugin is told to drop its callbacks before the callback handle is freed.
        obj.UndefineCallbacks();
        ((GCHandle)new IntPtr(CallbackHnd)).Free();

        // Unadvise always reports 0 whatever happens, and it releases the callback handle made by
        // Advise.
        return 0;
    }

    public static int NewBrowser()
    {
        AppBrowser obj = null;
        obj = new AppBrowser();
        int handle;
        IntPtr ptr;
        ptr = (IntPtr) GCHandle.Alloc(obj);
        handle = (int)ptr;

        return handle;
    }

    public static void ReleaseBrowser(int BrowserHnd)
    {
        IntPtr ptr = new IntPtr(BrowserHnd);
        GCHandle handle = (GCHandle)ptr;
        
        handle.Free();
    }

    public static void mciShutdownSignal(int PluginHnd)  
    {
        AppPlugin obj = null;

        IntPtr ptr = new IntPtr(PluginHnd);
        GCHandle handle1 = (GCHandle)ptr;
        

        
        obj = (AppPlugin)handle1.Target;
        // A null target skips the shutdown call instead of throwing on the member access.
        if (obj != null )
        {
            obj.ShutdownSignal();
        }

    }

    /// <summary>
    /// dwCount is the length of all three native arrays, and entry i of pdwAttrID, pOperator and
    /// vFilter together form one filter.
    /// </summary>
    public static unsafe int CreateBrowser(int BrowserHnd, uint dwCount, uint* pdwAttrID, int* pOperator,
        tagVARIANT* vFilter, int** ppErrors)
    {
        AppBrowser obj = null;
        int ret;
        int[] errors = null;
        uint[] attrIds = new uint[dwCount];
        int[] operators = new int[dwCount];
        object[] filters = new object[dwCount];

        IntPtr ptr = new IntPtr(BrowserHnd);
        GCHandle handle1 = (GCHandle)ptr;

        obj = (AppBrowser)handle1.Target;
        for (int i = 0; i < dwCount; i++)
        {
            attrIds[i] = pdwAttrID[i];
            operators[i] = pOperator[i];
            // vFilter + i steps by the size of a tagVARIANT, so each native VARIANT is converted
            // to its managed object where it lies.
            filters[i] = Marshal.GetObjectForNativeVariant((IntPtr)(vFilter + i));
        }

        ret = obj.CreateBrowser(attrIds, operators, filters, ref errors);
        // With filters, the caller gets one result for each, in memory it frees with CoTaskMemFree.
        if (dwCount > 0)
        {
            // With dwCount 0, *ppErrors is left unwritten. With dwCount 3, 12 bytes are allocated
            // and errors[0] through errors[2] are copied into them.
            int* pErrors = (int*)Marshal.AllocCoTaskMem(sizeof(int) * (int)dwCount);
            Marshal.Copy(errors, 0, (IntPtr)pErrors, (int)dwCount);
            *ppErrors = pErrors;
        }

        return ret;
    }

    public static unsafe int ChangeBrowsePosition(int BrowserHnd, int dwBrowseDirection, char* pszBranchPos)
    {
        AppBrowser obj = null;
        int ret;

        IntPtr ptr = new IntPtr(BrowserHnd);
        GCHandle handle1 = (GCHandle)ptr;
        

        
        obj = (AppBrowser)handle1.Target;
        // new string(char*) reads up to the first null char; the direction int is cast to
        // BrowseDirection without a range check.
        ret = obj.ChangeBrowsePosition((BrowseDirection)dwBrowseDirection, new string(pszBranchPos));
        return ret;

    }
    public static unsafe int GetItemID(int BrowserHnd, char* szNode, char** pszItemID)
    {
        int hr;
        AppBrowser obj = null;

        int ret;

        String ItemId = null;
        
        IntPtr ptr;
        IntPtr ptr2;

        ptr2 = new IntPtr(BrowserHnd);
        GCHandle handle1 = (GCHandle)ptr2;
        
        obj = (AppBrowser)handle1.Target;

        hr = obj.GetItemID( new string(szNode), ref ItemId);
        if (hr == 0)// S_OK
        {
            // Only hr equal to 0 writes *pszItemID; any other result, even a success code, leaves
            // it untouched. The string comes from StringToHGlobalUni, so the caller releases it as
            // HGlobal memory, not with CoTaskMemFree.
            ptr = Marshal.StringToHGlobalUni(ItemId);
            *pszItemID = (char*)ptr;
        }
        ret = hr;

        return ret;
    }
    public static unsafe int GetBranchPosition(int BrowserHnd, char** pszBranchPos)
    {
        int hr;
        AppBrowser obj = null;

        int ret;

        String BranchPos = null;
        
        IntPtr ptr;
        IntPtr ptr2;

        ptr2 = new IntPtr(BrowserHnd);
        GCHandle handle1 = (GCHandle)ptr2;
        
        obj = (AppBrowser)handle1.Target;

        hr = obj.GetBranchPosition(ref BranchPos);
        if (hr == 0)// S_OK
        {
            // Same rules as GetItemID: only a result of 0 writes *pszBranchPos, and the caller
            // frees it as HGlobal memory.
            ptr = Marshal.StringToHGlobalUni(BranchPos);
            *pszBranchPos = (char*)ptr;
        }
        ret = hr;

        return ret;
    }

    public static int mciCancelAsyncRead(int PluginHnd, uint dwCancelID)
    {
        AppPlugin plugin = null;

        int ret;

        IntPtr ptr = new IntPtr(PluginHnd);
        GCHandle handle = (GCHandle)ptr;
        
        plugin = (AppPlugin)handle.Target;
        // In the default unchecked context a cancel id of 0xFFFFFFFF reaches the plugin as -1, and
        // mOnCancelComplete casts it back to 0xFFFFFFFF.
        ret = plugin.CancelAsyncRead((int)dwCancelID);

        return ret;
    }
    
}

internal partial class AppCallback
{
    /// <summary>
    /// Native pointers the GC does not track; m_owner's m_pSink is read again on every callback, so
    /// it reflects the sink as it is at that moment.
    /// </summary>
    private unsafe PELBEDORServer* m_ownerServer;
    private unsafe IAOSCP* m_owner;

    private AppPlugin m_Plugin;

    public unsafe AppCallback(AppPlugin plg, PELBEDORServer* ownerServer, IAOSCP* owner)
    {
        OnReadAttributeComplete onReadAttributeComplete = null;
        OnReadModifiedComplete onReadModifiedComplete = null;
        OnReadComplete onReadComplete = null;
        OnDataChange onDataChange = null;
        OnCancelComplete onCancelComplete = null;
        CoInitForThread initThread = null;

        m_ownerServer =ownerServer;
        m_owner=owner;
        m_Plugin = plg;

        // Each delegate is bound to this instance's method, so whenever the plugin invokes one it
        // reaches this object's m_owner.
        onCancelComplete = new OnCancelComplete(mOnCancelComplete);
        initThread = new CoInitForThread(mCoInitForThread);
        onDataChange = new OnDataChange(mOnDataChange);
        onReadComplete = new OnReadComplete(mOnReadComplete);
        onReadModifiedComplete = new OnReadModifiedComplete(mOnReadModifiedComplete);
        onReadAttributeComplete = new OnReadAttributeComplete(mOnReadAttributeComplete);
        plg.DefineCallbacks(onReadComplete, onReadModifiedComplete, onReadAttributeComplete, onDataChange,
            onCancelComplete, initThread);
    }

    /// <summary>
    /// Passes the call to Module1.InitCOMForThread; the plugin receives this method as its
    /// CoInitForThread delegate.
    /// </summary>
    public void mCoInitForThread()
    {
        Module1.InitCOMForThread();
    }

    // Each callback goes on to the client's IOPCHDA_DataCallback, when one is advised, through the
    // slot of its table.
    private unsafe void** SinkTable()
    {
        // A COM object's first pointer-sized field points to its vtable, so dereferencing the sink
        // gives the slot table. A null sink gives null, and the event is then dropped.
        return m_owner->m_pSink == null ? null : *(void***)m_owner->m_pSink;
    }

    // OnDataChange, OnReadComplete and OnReadModifiedComplete take the same arguments.
    private unsafe void ForwardValues(int slot, uint dwTransactionID, int hrStatus, uint dwNumItems, IntPtr pItemValues,
        IntPtr phrErrors)
    {
        void** vtbl = SinkTable();
        if (vtbl != null)
        {
            // The sink itself is passed first as the COM this pointer, using stdcall; the HRESULT
            // returned by the client is discarded.
            _ = ((delegate* unmanaged[Stdcall]<IUnknown*, uint, int, uint, IntPtr, IntPtr, int>)vtbl[slot])(
                m_owner->m_pSink, dwTransactionID, hrStatus, dwNumItems, pItemValues, phrErrors);
        }
    }

    public unsafe void mOnDataChange(uint dwTransactionID, int hrStatus, uint dwNumItems, IntPtr pItemValues,
        IntPtr phrErrors)
    {
        // Slots 0 to 2 belong to IUnknown, so 3 is the first method after them; each index here
        // must follow the interface's method order.
        ForwardValues(3, dwTransactionID, hrStatus, dwNumItems, pItemValues, phrErrors);
    }

    public unsafe void mOnReadComplete(uint dwTransactionID, int hrStatus, uint dwNumItems, IntPtr pItemValues,
        IntPtr phrErrors)
    {
        ForwardValues(4, dwTransactionID, hrStatus, dwNumItems, pItemValues, phrErrors);
    }

    public unsafe void mOnReadModifiedComplete(uint dwTransactionID, int hrStatus, uint dwNumItems,
        IntPtr pItemValues, IntPtr phrErrors)
    {
        ForwardValues(5, dwTransactionID, hrStatus, dwNumItems, pItemValues, phrErrors);
    }

    public unsafe void mOnReadAttributeComplete(uint dwTransactionID, int hrStatus, uint hClient, uint dwNumItems,
        IntPtr pAttributeValues, IntPtr phrErrors)
    {
        void** vtbl = SinkTable();
        if (vtbl != null)
        {
            // Differs from ForwardValues only by the extra hClient argument placed before
            // dwNumItems.
            _ = ((delegate* unmanaged[Stdcall]<IUnknown*, uint, int, uint, uint, IntPtr, IntPtr, int>)vtbl[6])(
                m_owner->m_pSink, dwTransactionID, hrStatus, hClient, dwNumItems, pAttributeValues, phrErrors);
        }
    }

    public unsafe void mOnCancelComplete(int dwCancelID)
    {
        void** vtbl = SinkTable();
        if (vtbl != null)
        {
            // Only the cancel id is passed on, cast back to uint, so it matches the value the
            // client originally gave mciCancelAsyncRead.
            _ = ((delegate* unmanaged[Stdcall]<IUnknown*, uint, int>)vtbl[11])(m_owner->m_pSink, (uint)dwCancelID);
        }
    }
}
