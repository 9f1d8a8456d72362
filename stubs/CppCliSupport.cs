// Stand-in for the C++/CLI runtime support that the module links, as far as Module1 calls it: the
// module start-up state, its exit lists and the load-failure exceptions.
using System;
using System.Runtime.InteropServices;

internal struct _GCHandle
{
    public int handle;
}

internal struct _GCHandleRef
{
    public int handle;
}

internal struct LanguageSupport
{
    public _GCHandle m_GCHandle;
}

internal static class Progress
{
    internal enum State
    {
        NOT_STARTED
    }
}

internal class ThisModule
{
}

internal enum __enative_startup_state
{
    __uninitialized
}

internal class ModuleLoadException : Exception
{
    public ModuleLoadException(string message, Exception innerException, Exception nestedException = null)
        : base(message, innerException)
    {
        NestedException = nestedException;
    }

    public Exception NestedException { get; }
}

internal unsafe partial class Module1
{
    // The start-up flags, the number of initialized modules and the process exit list (its encoded
    // bounds and size).
    internal static bool PerProcessStartupDone;
    internal static bool StartupFlag;
    internal static bool NativeStartupDone;
    internal static bool CExitOwed;
    internal static int ModuleCount;
    internal static uint __exit_list_size;
    internal static void* __onexitbegin_m;
    internal static void* __onexitend_m;
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;

    internal static void InitializeModule(LanguageSupport* pLanguageSupport)
    {
        InitializeDefaultAppDomain(pLanguageSupport);
        InitializeUninitializer(pLanguageSupport);
        fixed (_GCHandleRef* moduleHandle = &ModuleHandleRef)
        {
            InitGCHandleRef(moduleHandle, GetThisModuleHandle());
        }

        Initialized = 1;
    }

    internal static void InitializeExitLists()
    {
        _initatexit_m();
        _initatexit_app_domain();
        RegisterAppDomainExit();
    }

    internal static bool IsStartupFlagSet()
    {
        return StartupFlag;
    }

    internal static void SetStartupFlag()
    {
        StartupFlag = true;
    }

    internal static void AllocGCHandleRef(_GCHandleRef* pGCHandleRef, object value)
    {
        *(int*)pGCHandleRef = (int)(IntPtr)GCHandle.Alloc(value);
    }

    internal static int _atexit_m_appdomain(delegate *<void> func)
    {
        void** begin = (void**)_decode_pointer(__onexitbegin_app_domain);
        long count = (void**)_decode_pointer(__onexitend_app_domain) - begin;
        begin = (void**)Marshal.ReAllocHGlobal((IntPtr)begin, (IntPtr)((count + 1) * sizeof(void*))).ToPointer();
        begin[count] = _encode_pointer(func);
        __onexitbegin_app_domain = _encode_pointer(begin);
        __onexitend_app_domain = _encode_pointer(begin + count + 1);
        return 0;
    }

    internal static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    internal static void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m);
    }

    // Calls the encoded functions of a list, newest first, then frees it.
    private static void RunExitList(ref void* encodedBegin, ref void* encodedEnd)
    {
        if (encodedBegin == null)
        {
            return;
        }

        void** begin = (void**)_decode_pointer(encodedBegin);
        void** end = (void**)_decode_pointer(encodedEnd);
        encodedBegin = null;
        encodedEnd = null;
        while (--end >= begin)
        {
            ((delegate *<void>)_decode_pointer(*end))();
        }

        Marshal.FreeHGlobal((IntPtr)begin);
    }

    internal static void ResetModuleState()
    {
        ResetInitialized();
        ResetUninitialized();
        ResetModuleFlag();
        ResetInitializedPerProcess();
        ResetInitializedNative();
        ResetInitializedPerAppDomain();
        ResetInitializedVtables();
    }

    internal static void RunNativeExit()
    {
        NativeExitCallback(null);
    }

    // This image has no native start-up of its own.
    internal static bool HasPerProcessStartup()
    {
        return false;
    }

    internal static bool HasNativeStartup()
    {
        return false;
    }

    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    internal static void ThrowModuleLoadException(string message)
    {
        throw new ModuleLoadException(message, null);
    }

    internal static void ThrowModuleLoadException(string message, Exception innerException)
    {
        throw new ModuleLoadException(message, innerException);
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadException("The C++ module failed to load, and so did the clean-up after that failure.\n",
            innerException, nestedException);
    }

    /// <summary>
    /// The stub throws whatever .NET exception Marshal.ThrowExceptionForHR maps hr to, and throws
    /// nothing when hr is not a failure code. The C++ _com_issue_error throws a _com_error holding
    /// hr in every case.
    /// </summary>
    internal static void _com_issue_error(int hr)
    {
        Marshal.ThrowExceptionForHR(hr);
    }
}
