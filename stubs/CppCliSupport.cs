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
    // Native start-up done (uw, uy), the start-up flag (ux), _cexit owed at exit (vh), the number of
    // initialized modules (uz) and the process exit list (vo to vp, vn entries).
    internal static bool uw;
    internal static bool ux;
    internal static bool uy;
    internal static bool vh;
    internal static int uz;
    internal static uint vn;
    internal static void* vo;
    internal static void* vp;
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;

    internal static void aeg(LanguageSupport* pLanguageSupport)
    {
        InitializeDefaultAppDomain(pLanguageSupport);
        InitializeUninitializer(pLanguageSupport);
        fixed (_GCHandleRef* moduleHandle = &ModuleHandleRef)
        {
            InitGCHandleRef(moduleHandle, GetThisModuleHandle());
        }

        Initialized = 1;
    }

    internal static void ads()
    {
        _initatexit_m();
        _initatexit_app_domain();
        RegisterAppDomainExit();
    }

    internal static bool aev()
    {
        return ux;
    }

    internal static void aeu()
    {
        ux = true;
    }

    internal static void afh(_GCHandleRef* pGCHandleRef, object value)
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
        RunExitList(ref vo, ref vp);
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

    internal static void aez()
    {
        ResetInitialized();
        ResetUninitialized();
        ResetModuleFlag();
        ResetInitializedPerProcess();
        ResetInitializedNative();
        ResetInitializedPerAppDomain();
        ResetInitializedVtables();
    }

    internal static void aej()
    {
        NativeExitCallback(null);
    }

    // This image has no native start-up of its own.
    internal static bool ado()
    {
        return false;
    }

    internal static bool adp()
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

    internal static void _com_issue_error(int hr)
    {
        Marshal.ThrowExceptionForHR(hr);
    }
}
