/*
 * Binds native Windows, COM and C runtime functions, and implements reference counting, teardown
 * and method bodies for a COM server that exposes the IOPCHDA_ interfaces. It also runs the
 * startup and shutdown bookkeeping of a module that mixes managed and native code. Server,
 * browser, enumerator and connection-point objects are handled as raw pointers, and their counts,
 * handles and cursors are read and written at fixed byte offsets. Browse calls and advise/unadvise
 * calls are forwarded to AppWrapper with a handle kept on the object. When the last server
 * reference goes, objectCount drops, and once objectCount and lockCount are both zero the timer is
 * killed and a message is posted to m_dwThread. The lifecycle code keeps its progress in
 * fixed-address statics and keeps the current failure text in a GC handle, so a load error can
 * name the stage that failed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using Microsoft.VisualC;
using System.Threading;

internal unsafe partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one address for the life of the domain,
    /// so native code can hold pointers to them. This one is set to 1 by the first OnDomainUnload
    /// that gets past its guard, and later unload events then return at once. ResetUninitialized
    /// clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int Uninitialized;

    /// <summary>
    /// Progress of the vtable stage as a Progress.State. ResetInitializedVtables returns it to
    /// NOT_STARTED.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State InitializedVtables;

    /// <summary>
    /// Cleared by ResetModuleFlag. No other member shown here reads or writes it.
    /// </summary>
    [FixedAddressValueType]
    internal static bool ModuleFlag;

    /// <summary>
    /// Progress of the native startup stage. ResetInitializedNative returns it to NOT_STARTED.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State InitializedNative;

    /// <summary>
    /// OnDomainUnload returns without doing anything while this is 0, so exit callbacks run only
    /// for a module that got this far. ResetInitialized sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int Initialized;

    /// <summary>
    /// Progress of the per-process stage. ResetInitializedPerProcess returns it to NOT_STARTED.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State InitializedPerProcess;

    /// <summary>
    /// Progress of the per-app-domain stage. ResetInitializedPerAppDomain returns it to
    /// NOT_STARTED.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State InitializedPerAppDomain;

    /// <summary>
    /// Set to 32 by _initatexit_app_domain together with a 128-byte block, which gives 4 bytes per
    /// slot in the app-domain exit list.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static _GCHandleRef ModuleHandleRef;

    // The exit list's bounds are kept as void*: Mono cannot load a pointer to a function pointer
    // type.
    [FixedAddressValueType]
    internal static void* __onexitbegin_app_domain;

    /// <summary>
    /// Starts equal to __onexitbegin_app_domain, in the same encoded form, so the app-domain exit
    /// list is empty right after _initatexit_app_domain.
    /// </summary>
    [FixedAddressValueType]
    internal static void* __onexitend_app_domain;

    /// <summary>
    /// No DllImport: MethodImplOptions.Unmanaged with extern marks a body that is native code
    /// inside this module, not an export of another DLL.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint _WinMainCRTStartup();

    /// <summary>
    /// Each DllImport below binds a native export by name. SetLastError=true keeps the thread's
    /// last error for Marshal.GetLastWin32Error, and SuppressUnmanagedCodeSecurity skips the
    /// per-call security stack walk. Cdecl is used for C runtime functions and StdCall for Win32
    /// and COM functions, and the declared convention must match the export or the stack is left
    /// unbalanced.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxQueryExceptionSize();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxDetectRethrow(void* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void delete(void* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Takes the fill value as an int and the byte count as a uint.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* memset(void* p0, int p1, uint p2);

    [DllImport("oleaut32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void VariantInit(tagVARIANT* p0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* GetProcessHeap();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("oleaut32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int VariantCopy(tagVARIANT* p0, tagVARIANT* p1);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int HeapFree(void* p0, uint p1, void* p2);

    /// <summary>
    /// Atomic increment of the int at the given address. BstrDataAddRef uses it on the count at
    /// offset 8 of a Data_t.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int InterlockedIncrement(int* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* memcpy(void* p0, void* p1, uint p2);

    /// <summary>
    /// The @ prefix lets the C# keyword new serve as the name. WSTRtoSTR allocates its result
    /// through it, so memory from here is released with delete.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* @new(uint p0);

    /// <summary>
    /// Called only through the GetMessage wrapper below.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetMessageA(tagMSG* p0, HWND__* p1, uint p2, uint p3);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    /// <summary>
    /// Registers a class object and writes its registration id through the last argument.
    /// Unregister later revokes by mRegisterID.
    /// </summary>
    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int CoRegisterClassObject(_GUID* p0, IUnknown* p1, uint p2, uint p3, uint* p4);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int CoRevokeClassObject(uint p0);

    /// <summary>
    /// OPCHDAServerUnload posts through this, with zero for both message parameters.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int PostThreadMessageA(uint p0, uint p1, uint p2, int p3);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int CoInitializeEx(void* p0, uint p1);

    /// <summary>
    /// Writes the module path as 8-bit characters into the buffer, limited to the given size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetModuleFileNameA(HINSTANCE__* p0, sbyte* p1, uint p2);

    /// <summary>
    /// OPCHDAServerUnload calls this with a null window and TimerID.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int KillTimer(HWND__* p0, uint p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int _strupr_s(sbyte* p0, uint p1);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int lstrcmpiA(sbyte* p0, sbyte* p1);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int TranslateMessage(tagMSG* p0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int CoFileTimeNow(_FILETIME* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint strlen(sbyte* p0);

    /// <summary>
    /// Called only through the DispatchMessage wrapper below.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int DispatchMessageA(tagMSG* p0);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void CoUninitialize();

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int CoGetMalloc(uint p0, IMalloc** p1);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern HICON__* LoadCursorA(HINSTANCE__* p0, sbyte* p1);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern ushort RegisterClassA(tagWNDCLASSA* p0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern sbyte* lstrcpyA(sbyte* p0, sbyte* p1);

    [DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int RegCloseKey(HKEY__* p0);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void CoTaskMemFree(void* p0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern sbyte* lstrcatA(sbyte* p0, sbyte* p1);

    [DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int RegCreateKeyExA(HKEY__* p0, sbyte* p1, uint p2, sbyte* p3, uint p4, uint p5,
       _SECURITY_ATTRIBUTES* p6, HKEY__** p7, uint* p8);

    [DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int RegDeleteKeyA(HKEY__* p0, sbyte* p1);

    /// <summary>
    /// UcToAnsi and WSTRtoSTR convert through this. A source length of -1 means a null-terminated
    /// source whose terminator is counted and written, and a null output buffer with size 0 returns
    /// only the required size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6,
       int* p7);

    [DllImport("advapi32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int RegSetValueExA(HKEY__* p0, sbyte* p1, uint p2, uint p3, byte* p4, uint p5);

    /// <summary>
    /// Writes the GUID as UTF-16 text into a buffer whose size is given in characters.
    /// </summary>
    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int StringFromGUID2(_GUID* p0, char* p1, int p2);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int lstrlenA(sbyte* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int iswdigit(ushort p0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void GetSystemTime(_SYSTEMTIME* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int wcscmp(char* p0, char* p1);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int wcsncmp(char* p0, char* p1, uint p2);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void GetLocalTime(_SYSTEMTIME* p0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int FileTimeToSystemTime(_FILETIME* p0, _SYSTEMTIME* p1);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint wcslen(char* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* malloc(uint p0);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int SystemTimeToFileTime(_SYSTEMTIME* p0, _FILETIME* p1);

    /// <summary>
    /// IsEqualGUID compares GUIDs as 16 raw bytes through this.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int memcmp(void* p0, void* p1, uint p2);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int wcscpy_s(char* p0, uint p1, char* p2);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int strncpy_s(sbyte* p0, uint p1, sbyte* p2, uint p3);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int isxdigit(int p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int islower(int p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int toupper(int p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int wcsncpy_s(char* p0, uint p1, char* p2, uint p3);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int MessageBoxA(HWND__* p0, sbyte* p1, sbyte* p2, uint p3);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

    /// <summary>
    /// Also native code within the module, like _WinMainCRTStartup.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* _getFiberPtrId();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int p0);

    /// <summary>
    /// Native code within the module, with no DllImport.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint p0);

    [DllImport("msvcm90.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RaiseModuleLoadFailure();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();

    /// <summary>
    /// _initatexit_m and _initatexit_app_domain store the start of their exit lists in encoded form
    /// through this, and _decode_pointer turns a stored value back into the address.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* _encode_pointer(void* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* _decode_pointer(void* p0);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* _encoded_null();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Negative values are COM failure codes and go to _com_issue_error. Zero and positive success
    /// codes fall through. CopyVariant routes VariantCopy's result through here.
    /// </summary>
    internal static void CheckHResult(int hr)
    {
        if (hr < 0)
        {
            _com_issue_error(hr);
        }
    }

    /// <summary>
    /// Marked SpecialName, like a copy constructor. The first 4 bytes of a _bstr_t hold a pointer
    /// to its shared data block; that value is copied into c and the block's count is raised, so
    /// both wrappers share one block. Whatever c held before is overwritten as it is.
    /// </summary>
    [SpecialName]
    internal static _bstr_t* CopyBstr(_bstr_t* c, _bstr_t* s)
    {
        *(int*)c = *(int*)s;
        BstrAddRef(c);
        return c;
    }

    /// <summary>
    /// A zero data pointer means the wrapper holds no string, so no count is touched. Otherwise the
    /// 4-byte value is used as the address of a Data_t.
    /// </summary>
    internal static void BstrAddRef(_bstr_t* c)
    {
        if (*(int*)c != 0)
        {
            BstrDataAddRef((_bstr_t.Data_t*)(*(int*)c));
        }
    }

    /// <summary>
    /// The block's reference count sits at byte offset 8. The increment is atomic, but the value
    /// returned comes from a separate plain read, so with other threads it may already include
    /// later increments. Example: a count of 1 becomes 2 and 2 is returned.
    /// </summary>
    internal static uint BstrDataAddRef(_bstr_t.Data_t* c)
    {
        InterlockedIncrement((int*)((nint)c + 8));
        return (uint)(*(int*)((nint)c + 8));
    }

    [SpecialName]
    internal static _variant_t* CopyVariant(_variant_t* c, _variant_t* varSrc)
    {
        // VariantInit first gives c an empty VARIANT, because VariantCopy clears its destination
        // before copying and would otherwise act on whatever bytes c held.
        VariantInit((tagVARIANT*)c);
        // A failing copy reaches CheckHResult and never gets to the return.
        CheckHResult(VariantCopy((tagVARIANT*)c, (tagVARIANT*)varSrc));
        return c;
    }

    internal static int GetMessage(tagMSG* lpMsg, HWND__* hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
    {
        // ANSI variant. With a null window it reads messages for the calling thread within the
        // given filter range.
        return GetMessageA(lpMsg, hWnd, wMsgFilterMin, wMsgFilterMax);
    }

    internal static int DispatchMessage(tagMSG* lpMsg)
    {
        return DispatchMessageA(lpMsg);
    }

    /// <summary>
    /// Runs the shutdown only when ServerCanUnloadNow returns 0, that is, when both objectCount and
    /// lockCount are zero.
    /// </summary>
    internal static void OPCHDAServerUnload()
    {
        if (ServerCanUnloadNow() == 0)
        {
            // The timer id and a null window go to KillTimer, and the result is discarded. TimerID
            // is then cleared, so a later call passes 0.
            _ = KillTimer(null, TimerID);
            TimerID = 0;
            // Posts message 18 with zero parameters to the thread id in m_dwThread, so that
            // thread's GetMessage loop receives it.
            _ = PostThreadMessageA(m_dwThread, 18, 0, 0);
        }
    }

    /// <summary>
    /// Returns 1 when CoRevokeClassObject succeeds, meaning a non-negative HRESULT, and 0 when it
    /// fails.
    /// </summary>
    internal static int Unregister()
    {
        int s;
        if (CoRevokeClassObject(mRegisterID) >= 0)
        {
            s = 1;
        }
        else
        {
            s = 0;
        }

        // Cleared in both cases, so a second call revokes registration id 0.
        mRegisterID = 0;
        return s;
    }

    /// <summary>
    /// The sense is inverted. 0 means unloading is allowed and 1 means objects or locks remain.
    /// Example: objectCount 0 and lockCount 1 give 1.
    /// </summary>
    internal static int ServerCanUnloadNow()
    {
        if (objectCount == 0 && lockCount == 0)
        {
            return 0;
        }

        return 1;
    }

    internal static void InitCOMForThread()
    {
        // Joins COM on the calling thread with flags 0. The result is discarded, so a thread that
        // already joined with other flags goes on without an error here.
        _ = CoInitializeEx(null, 0u);
    }

    /// <summary>
    /// Converts a null-terminated UTF-16 string into pszAnsi using code page 0. Returns 0 on
    /// success and the preset negative code if the size query or the conversion fails.
    /// </summary>
    internal static int UcToAnsi(char* pszUc, sbyte* pszAnsi, int cch)
    {
        int c;
        // Preset failure code, kept whenever a WideCharToMultiByte call returns 0.
        int i = -2147467259;
        if (0 == cch)
        {
            // With cch 0 this call only measures the output, terminator included because the
            // source length is -1. That size is then used as the buffer size, so pszAnsi must hold
            // at least that many bytes. Example: "ab" measures to 3.
            c = WideCharToMultiByte(0, 0, pszUc, -1, null, 0, null, null);
        }
        else
        {
            // A nonzero cch is taken as the real size of pszAnsi. A string that does not fit makes
            // the conversion return 0, which leaves the failure code in place.
            c = cch;
        }

        if (0 != c)
        {
            int t = WideCharToMultiByte(0, 0, pszUc, -1, pszAnsi, c, null, null);
            if (0 != t)
            {
                i = 0;
            }
        }

        return i;
    }

    internal static int IsEqualGUID(_GUID* rguid1, _GUID* rguid2)
    {
        int i;
        // Compares all 16 bytes, so both structures must be fully readable. Returns 1 for equal
        // and 0 for different.
        if (memcmp(rguid1, rguid2, 16u) == 0)
        {
            i = 1;
        }
        else
        {
            i = 0;
        }

        return i;
    }

    internal static int GuidEquals(_GUID* guidOne, _GUID* guidOther)
    {
        // Same result as IsEqualGUID, 1 or 0.
        return IsEqualGUID(guidOne, guidOther);
    }

    /// <summary>
    /// Returns the pointer unchanged. The typed Init* helpers below call it and return their own
    /// argument in the same way.
    /// </summary>
    internal static IUnknown* InitUnknown(IUnknown* c)
    {
        return c;
    }

    /// <summary>
    /// Runs the destructor, then frees the memory only when bit 0 of i is set. An even i destroys
    /// the object in place and keeps its storage. The pointer is returned either way, and after a
    /// free it must not be dereferenced.
    /// </summary>
    internal static void* DeleteConnectionPointContainer(IAOSCPC* c, uint i)
    {
        DestructConnectionPointContainer(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same destroy-then-optionally-free rule as DeleteConnectionPointContainer: bit 0 of i decides
    /// whether delete runs.
    /// </summary>
    internal static void* DeleteSyncRead(IAOSSRead* c, uint i)
    {
        DestructSyncRead(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same rule: destructor first, memory freed only when i is odd.
    /// </summary>
    internal static void* DeleteAsyncRead(IAOSARead* c, uint i)
    {
        DestructAsyncRead(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same rule, applied through DestructSyncUpdate.
    /// </summary>
    internal static void* DeleteSyncUpdate(IAOSSUpdate* c, uint i)
    {
        DestructSyncUpdate(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same rule, applied through DestructAsyncUpdate.
    /// </summary>
    internal static void* DeleteAsyncUpdate(IAOSAUpdate* c, uint i)
    {
        DestructAsyncUpdate(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same rule, applied through DestructSyncAnnotations.
    /// </summary>
    internal static void* DeleteSyncAnnotations(IAOSSAnnotations* c, uint i)
    {
        DestructSyncAnnotations(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same rule, applied through DestructPlayback.
    /// </summary>
    internal static void* DeletePlayback(IAOSPlayback* c, uint i)
    {
        DestructPlayback(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same rule, applied through DestructCommon.
    /// </summary>
    internal static void* DeleteCommon(IAOSCOMN* c, uint i)
    {
        DestructCommon(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same rule, applied through DestructServerInterface.
    /// </summary>
    internal static void* DeleteServerInterface(IAOSServer* c, uint i)
    {
        DestructServerInterface(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// The server's reference count is the int at byte offset 40. It is raised by a plain
    /// read-modify-write, unlike the interlocked increment in BstrDataAddRef, so calls on one
    /// server are expected from one thread at a time.
    /// </summary>
    internal static uint ServerAddRef(PELBEDORServer* c)
    {
        *(int*)((nint)c + 40) = *(int*)((nint)c + 40) + 1;
        uint count = (uint)(*(int*)((nint)c + 40));
        return count;
    }

    internal static uint ServerRelease(PELBEDORServer* c)
    {
        // Only the last release, which takes the count at offset 40 from 1 to 0, deletes the
        // browsers. The loop ends only once the field at offset 116 reads zero. Each DeleteBrowser
        // pass must therefore clear that field or replace it with the next browser.
        while (*(int*)((nint)c + 40) == 1 && *(int*)((nint)c + 116) != 0)
        {
            // The browser's address is held as a 4-byte int at offset 116, and the loop reads it
            // again on each pass.
            IAOSBrowser* browser = (IAOSBrowser*)(*(int*)((nint)c + 116));
            if (browser != null)
            {
                // Flag 1 makes DeleteBrowser free the browser's memory as well as destroy it.
                _ = DeleteBrowser(browser, 1u);
            }
        }

        *(int*)((nint)c + 40) = *(int*)((nint)c + 40) - 1;
        // Example: a count of 2 becomes 1, which is stored in lastReleaseCount and returned. A
        // count of 1 becomes 0, which deletes the server and calls ServerDestroyed.
        uint count = (uint)(*(int*)((nint)c + 40));
        if (count == 0)
        {
            if (c != null)
            {
                // Flag 1 destroys and frees the server. The count was read into count beforehand,
                // so the return does not touch freed memory.
                _ = DeleteServer(c, 1u);
            }

            // Runs after the delete. It lowers objectCount and may begin module unload.
            ServerDestroyed();
        }
        else
        {
            lastReleaseCount = (int)count;
        }

        return count;
    }

    internal static void* DeleteBrowser(IAOSBrowser* c, uint i)
    {
        DestructBrowser(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    internal static void* DeleteServer(PELBEDORServer* c, uint i)
    {
        DestructServer(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    internal static int ServerAdvise(PELBEDORServer* c, IAOSCP* cpc)
    {
        // The value returned by AppWrapper.Advise is stored at offset 60 and also returned.
        // Unadvise passes the handle at offset 56 and this cookie, whose handle it frees.
        int cookie = AppWrapper.Advise(*(int*)((nint)c + 56), c, cpc);
        *(int*)((nint)c + 60) = cookie;
        return cookie;
    }

    internal static int ServerUnadvise(PELBEDORServer* c)
    {
        // Passes the handle at offset 56 and the cookie stored by ServerAdvise. The cookie at
        // offset 60 is left as it is after the call.
        return AppWrapper.Unadvise(*(int*)((nint)c + 56), *(int*)((nint)c + 60));
    }

    /// <summary>
    /// Returns 0 when both times are given, both pass ResolveTime, and their 8-byte values at
    /// offset 8 differ. Any other case returns the same negative code. ftResampleInterval does not
    /// take part in the check.
    /// </summary>
    internal static int ValidateTimes(PELBEDORServer* c, tagOPCHDA_TIME* htStartTime, tagOPCHDA_TIME* htEndTime,
       _FILETIME* ftResampleInterval)
    {
        if (htStartTime == null || htEndTime == null)
        {
            return -2147024809;
        }

        // Either time returning 0 from ResolveTime rejects the call.
        if (ResolveTime(c, htStartTime) == 0 || ResolveTime(c, htEndTime) == 0)
        {
            return -2147024809;
        }

        // Only equality is rejected here, so an end before the start still passes.
        if (*(long*)((nint)htStartTime + 8) == *(long*)((nint)htEndTime + 8))
        {
            return -2147024809;
        }

        return 0;
    }

    /// <summary>
    /// Single-time form. It checks only that the start time is present and that ResolveTime accepts
    /// it.
    /// </summary>
    internal static int ValidateTimes(PELBEDORServer* c, tagOPCHDA_TIME* htStartTime, _FILETIME* ftResampleInterval)
    {
        if (htStartTime == null || ResolveTime(c, htStartTime) == 0)
        {
            return -2147024809;
        }

        return 0;
    }

    /// <summary>
    /// Allocates 8 bytes with malloc and copies the two 4-byte halves, so the caller owns the copy
    /// and frees it through the C runtime. ftTime must not be null.
    /// </summary>
    internal static _FILETIME* CopyFileTime(PELBEDORServer* c, _FILETIME* ftTime)
    {
        _FILETIME* copy = (_FILETIME*)malloc(8u);
        *(int*)((nint)copy + 4) = *(int*)((nint)ftTime + 4);
        *(int*)copy = *(int*)ftTime;
        return copy;
    }

    internal static IOPCHDA_AsyncAnnotations* InitAsyncAnnotations(IOPCHDA_AsyncAnnotations* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    internal static IOPCHDA_AsyncRead* InitAsyncRead(IOPCHDA_AsyncRead* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    internal static IOPCHDA_AsyncUpdate* InitAsyncUpdate(IOPCHDA_AsyncUpdate* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    /// <summary>
    /// Stores the locale id as given on the server shared by the common interface.
    /// CommonGetLocaleID reads the same field back, and both return 0.
    /// </summary>
    internal static int CommonSetLocaleID(IAOSCOMN* c, uint dwLcid)
    {
        PELBEDORServer* s = ((AOSCOMN*)c)->m_pOPCHDAServer;
        s->LCID = (int)dwLcid;
        return 0;
    }

    internal static int CommonGetLocaleID(IAOSCOMN* c, uint* pdwLcid)
    {
        PELBEDORServer* s = ((AOSCOMN*)c)->m_pOPCHDAServer;
        *pdwLcid = (uint)s->LCID;
        return 0;
    }

    /// <summary>
    /// Reports an empty list: count 0 and a null array. The caller then has nothing to free.
    /// </summary>
    internal static int CommonQueryAvailableLocaleIDs(IAOSCOMN* c, uint* pdwCount, uint** pdwLcid)
    {
        PELBEDORServer* s = ((AOSCOMN*)c)->m_pOPCHDAServer;
        *pdwCount = 0;
        *pdwLcid = null;
        return 0;
    }

    /// <summary>
    /// The result comes from WSTRClone(pErrorString, pIMalloc) whatever dwError holds, so every
    /// error code gets the same text.
    /// </summary>
    internal static int CommonGetErrorString(IAOSCOMN* c, int dwError, char** ppString)
    {
        PELBEDORServer* s = ((AOSCOMN*)c)->m_pOPCHDAServer;
        *ppString = WSTRClone(pErrorString, pIMalloc);
        return 0;
    }

    /// <summary>
    /// Returns 0 and keeps nothing from szName.
    /// </summary>
    internal static int CommonSetClientName(IAOSCOMN* c, char* szName)
    {
        PELBEDORServer* s = ((AOSCOMN*)c)->m_pOPCHDAServer;
        return 0;
    }

    internal static IConnectionPoint* InitConnectionPoint(IConnectionPoint* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    /// <summary>
    /// The connection point's reference count is the int at offset 8. It is raised by a plain
    /// read-modify-write.
    /// </summary>
    internal static uint ConnectionPointAddRef(IAOSCP* c)
    {
        *(int*)((nint)c + 8) = *(int*)((nint)c + 8) + 1;
        uint count = (uint)(*(int*)((nint)c + 8));
        return count;
    }

    /// <summary>
    /// Lowers the count at offset 8. When it reaches zero, ConnectionPointClosed receives the int
    /// at offset 28 and the GUID stored at offset 12 before the object is destroyed and freed, so
    /// those fields are still intact when it reads them.
    /// </summary>
    internal static uint ConnectionPointRelease(IAOSCP* c)
    {
        *(int*)((nint)c + 8) = *(int*)((nint)c + 8) - 1;
        uint count = (uint)(*(int*)((nint)c + 8));
        if (count == 0)
        {
            ConnectionPointClosed(*(int*)((nint)c + 28), (_GUID*)((nint)c + 12));
            if (c != null)
            {
                _ = DeleteConnectionPoint(c, 1u);
            }
        }

        return count;
    }

    /// <summary>
    /// Same destroy-then-optionally-free rule, keyed on bit 0 of i.
    /// </summary>
    internal static void* DeleteConnectionPoint(IAOSCP* c, uint i)
    {
        DestructConnectionPoint(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    internal static IConnectionPointContainer* InitConnectionPointContainer(IConnectionPointContainer* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    internal static IEnumConnectionPoints* InitEnumConnectionPoints(IEnumConnectionPoints* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    /// <summary>
    /// Same rule, applied to a connection-point enumerator.
    /// </summary>
    internal static void* DeleteEnumConnectionPoints(IAOSEnumConnectionPoints* c, uint i)
    {
        DestructEnumConnectionPoints(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// The cursor is the int at offset 12, the item count is at 16 and the list pointer is at 20. A
    /// skip that would land on or past the count, or a missing list, returns 1 and leaves the
    /// cursor alone. Example: cursor 2, count 5: celt 2 gives cursor 4 and 0, while celt 3 gives 5,
    /// which is not below 5, so the result is 1 and the cursor stays at 2.
    /// </summary>
    internal static int EnumConnectionPointsSkip(IAOSEnumConnectionPoints* c, uint celt)
    {
        int position = *(int*)((nint)c + 12);
        int count = *(int*)((nint)c + 16);
        int list = *(int*)((nint)c + 20);
        // The unsigned comparison also turns a sum that overflows into a large value, which is
        // then refused.
        if ((uint)(position + (int)celt) >= (uint)count || list == 0)
        {
            return 1;
        }

        *(int*)((nint)c + 12) = position + (int)celt;
        return 0;
    }

    /// <summary>
    /// Moves the cursor at offset 12 back to 0 without checking the list, and always reports 0.
    /// </summary>
    internal static int EnumConnectionPointsReset(IAOSEnumConnectionPoints* c)
    {
        *(int*)((nint)c + 12) = 0;
        return 0;
    }

    internal static IEnumString* InitEnumString(IEnumString* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    internal static void* DeleteEnumString(IAOSEnumString* c, uint i)
    {
        DestructEnumString(c);
        if ((i & 1u) != 0)
        {
            delete(c);
        }

        return c;
    }

    /// <summary>
    /// Same layout and rule as EnumConnectionPointsSkip: cursor at 12, count at 16, list at 20.
    /// Landing exactly on the count is refused.
    /// </summary>
    internal static int EnumStringSkip(IAOSEnumString* c, uint celt)
    {
        int position = *(int*)((nint)c + 12);
        int count = *(int*)((nint)c + 16);
        int list = *(int*)((nint)c + 20);
        if ((uint)(position + (int)celt) >= (uint)count || list == 0)
        {
            return 1;
        }

        *(int*)((nint)c + 12) = position + (int)celt;
        return 0;
    }

    /// <summary>
    /// Moves the cursor at offset 12 back to 0.
    /// </summary>
    internal static int EnumStringReset(IAOSEnumString* c)
    {
        *(int*)((nint)c + 12) = 0;
        return 0;
    }

    internal static IOPCHDA_Playback* InitPlayback(IOPCHDA_Playback* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    /// <summary>
    /// This method and every playback, annotation and update method below return the same fixed
    /// negative code without touching any argument, so no output pointer is written and callers
    /// must not read one.
    /// </summary>
    internal static int PlaybackCancel(IAOSPlayback* c, uint dwCancelID)
    {
        return -2147467263;
    }

    internal static int PlaybackReadProcessedWithUpdate(IAOSPlayback* c, uint dwTransactionID,
       tagOPCHDA_TIME* htStartTime, tagOPCHDA_TIME* htEndTime, _FILETIME ftResampleInterval, uint dwNumIntervals,
       _FILETIME ftUpdateInterval, uint dwNumItems, uint* phServer, uint* haAggregate, uint* pdwCancelID,
       int** ppErrors)
    {
        return -2147467263;
    }

    internal static int PlaybackReadRawWithUpdate(IAOSPlayback* c, uint dwTransactionID, tagOPCHDA_TIME* htStartTime,
       tagOPCHDA_TIME* htEndTime, uint dwNumValues, _FILETIME ftUpdateDuration, _FILETIME ftUpdateInterval,
       uint dwNumItems, uint* phServer, uint* pdwCancelID, int** ppErrors)
    {
        return -2147467263;
    }

    internal static IOPCHDA_SyncAnnotations* InitSyncAnnotations(IOPCHDA_SyncAnnotations* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    internal static int SyncAnnotationsQueryCapabilities(IAOSSAnnotations* c, int* pCapabilities)
    {
        return -2147467263;
    }

    internal static int SyncAnnotationsRead(IAOSSAnnotations* c, tagOPCHDA_TIME* htStartTime, tagOPCHDA_TIME* htEndTime,
       uint dwNumItems, uint* phServer, tagOPCHDA_ANNOTATION** ppAnnotationValues, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int SyncAnnotationsInsert(IAOSSAnnotations* c, uint dwNumItems, uint* phServer, _FILETIME* ftTimeStamps,
       tagOPCHDA_ANNOTATION* pAnnotationValues, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int AsyncAnnotationsCancel(IAOSAAnnotations* c, uint dwCancelID)
    {
        return -2147467263;
    }

    internal static int AsyncAnnotationsQueryCapabilities(IAOSAAnnotations* c, int* pCapabilities)
    {
        return -2147467263;
    }

    internal static int AsyncAnnotationsRead(IAOSAAnnotations* c, uint dwTransactionID, tagOPCHDA_TIME* htStartTime,
       tagOPCHDA_TIME* htEndTime, uint dwNumItems, uint* phServer, uint* pdwCancelID, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int AsyncAnnotationsInsert(IAOSAAnnotations* c, uint dwTransactionID, uint dwNumItems, uint* phServer,
       _FILETIME* ftTimeStamps, tagOPCHDA_ANNOTATION* pAnnotationValues, uint* pdwCancelID, int** ppErrors)
    {
        return -2147467263;
    }

    internal static IOPCHDA_SyncRead* InitSyncRead(IOPCHDA_SyncRead* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    internal static IOPCHDA_SyncUpdate* InitSyncUpdate(IOPCHDA_SyncUpdate* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    internal static int SyncUpdateQueryCapabilities(IAOSSUpdate* c, int* pCapabilities)
    {
        return -2147467263;
    }

    internal static int SyncUpdateInsert(IAOSSUpdate* c, uint dwNumItems, uint* phServer, _FILETIME* ftTimeStamps,
       tagVARIANT* vDataValues, uint* pdwQualities, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int SyncUpdateReplace(IAOSSUpdate* c, uint dwNumItems, uint* phServer, _FILETIME* ftTimeStamps,
       tagVARIANT* vDataValues, uint* pdwQualities, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int SyncUpdateInsertReplace(IAOSSUpdate* c, uint dwNumItems, uint* phServer, _FILETIME* ftTimeStamps,
       tagVARIANT* vDataValues, uint* pdwQualities, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int SyncUpdateDeleteRaw(IAOSSUpdate* c, tagOPCHDA_TIME* htStartTime, tagOPCHDA_TIME* htEndTime, uint dwNumItems,
       uint* phServer, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int SyncUpdateDeleteAtTime(IAOSSUpdate* c, uint dwNumItems, uint* phServer, _FILETIME* ftTimeStamps, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int AsyncUpdateCancel(IAOSAUpdate* c, uint dwCancelID)
    {
        return -2147467263;
    }

    internal static int AsyncUpdateQueryCapabilities(IAOSAUpdate* c, int* pCapabilities)
    {
        return -2147467263;
    }

    internal static int AsyncUpdateInsert(IAOSAUpdate* c, uint dwTransactionID, uint dwNumItems, uint* phServer,
       _FILETIME* ftTimeStamps, tagVARIANT* vDataValues, uint* pdwQualities, uint* pdwCancelID, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int AsyncUpdateReplace(IAOSAUpdate* c, uint dwTransactionID, uint dwNumItems, uint* phServer,
       _FILETIME* ftTimeStamps, tagVARIANT* vDataValues, uint* pdwQualities, uint* pdwCancelID, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int AsyncUpdateInsertReplace(IAOSAUpdate* c, uint dwTransactionID, uint dwNumItems, uint* phServer,
       _FILETIME* ftTimeStamps, tagVARIANT* vDataValues, uint* pdwQualities, uint* pdwCancelID, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int AsyncUpdateDeleteRaw(IAOSAUpdate* c, uint dwTransactionID, tagOPCHDA_TIME* htStartTime,
       tagOPCHDA_TIME* htEndTime, uint dwNumItems, uint* phServer, uint* pdwCancelID, int** ppErrors)
    {
        return -2147467263;
    }

    internal static int AsyncUpdateDeleteAtTime(IAOSAUpdate* c, uint dwTransactionID, uint dwNumItems, uint* phServer,
       _FILETIME* ftTimeStamps, uint* pdwCancelID, int** ppErrors)
    {
        return -2147467263;
    }

    internal static IOPCHDA_Browser* InitBrowserInterface(IOPCHDA_Browser* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    /// <summary>
    /// Null arrays are accepted only when dwCount is 0. Otherwise each of the four pointers must be
    /// non-null.
    /// </summary>
    internal static int BrowserInit(IAOSBrowser* c, uint dwCount, uint* pdwAttrID, int* pOperator, tagVARIANT* vFilter,
       int** ppErrors)
    {
        int i;
        if (0 < dwCount && (pdwAttrID == null || pOperator == null || vFilter == null || ppErrors == null))
        {
            i = -2147024809;
        }
        else
        {
            ((PELBEDORBrowser*)c)->BrowserHandle = AppWrapper.NewBrowser();
            // NewBrowser's handle is stored on the browser before CreateBrowser runs, and it stays
            // there even when CreateBrowser returns a failure, which is passed back unchanged.
            i = AppWrapper.CreateBrowser(((PELBEDORBrowser*)c)->BrowserHandle, dwCount, pdwAttrID, pOperator, vFilter,
                ppErrors);
        }

        return i;
    }

    /// <summary>
    /// mRefCnt is raised through uint arithmetic and stored back as int. The new value is returned.
    /// </summary>
    internal static uint BrowserAddRef(IAOSBrowser* c)
    {
        ((PELBEDORBrowser*)c)->mRefCnt = (int)((uint)((PELBEDORBrowser*)c)->mRefCnt + 1u);
        uint i;
        uint s = (uint)((PELBEDORBrowser*)c)->mRefCnt;
        i = s;
        return i;
    }

    /// <summary>
    /// Lowers mRefCnt. At zero the browser destroys and frees itself with flag 1. The count is
    /// copied into s before that, so the value returned does not read freed memory.
    /// </summary>
    internal static uint BrowserRelease(IAOSBrowser* c)
    {
        ((PELBEDORBrowser*)c)->mRefCnt = (int)((uint)((PELBEDORBrowser*)c)->mRefCnt - 1u);
        IAOSBrowser* i;
        uint s = (uint)((PELBEDORBrowser*)c)->mRefCnt;
        uint t;
        if (s == 0)
        {
            i = c;
            if (i != null)
            {
                _ = DeleteBrowser(i, 1u);
            }
        }

        t = s;
        return t;
    }

    internal static int BrowserChangeBrowsePosition(IAOSBrowser* c, int dwBrowseDirection, char* szString)
    {
        // The direction and the string are passed to AppWrapper unchecked, together with the
        // browser's handle, and its result comes back as is.
        int i = AppWrapper.ChangeBrowsePosition(((PELBEDORBrowser*)c)->BrowserHandle, dwBrowseDirection, szString);
        return i;
    }

    internal static int BrowserGetItemID(IAOSBrowser* c, char* szNode, char** pszItemID)
    {
        int i;
        // An empty node, meaning a first UTF-16 unit of 0, is rejected in the same way as a null
        // pointer.
        if (pszItemID == null || szNode == null || *(ushort*)szNode == 0)
        {
            i = -2147024809;
        }
        else
        {
            i = AppWrapper.GetItemID(((PELBEDORBrowser*)c)->BrowserHandle, szNode, pszItemID);
        }

        return i;
    }

    internal static int BrowserGetBranchPosition(IAOSBrowser* c, char** pszBranchPos)
    {
        int i;
        // Only the output pointer is checked before forwarding to AppWrapper.
        if (pszBranchPos == null)
        {
            i = -2147024809;
        }
        else
        {
            i = AppWrapper.GetBranchPosition(((PELBEDORBrowser*)c)->BrowserHandle, pszBranchPos);
        }

        return i;
    }

    internal static IOPCHDA_Server* InitServerInterface(IOPCHDA_Server* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    internal static IClassFactory* InitClassFactory(IClassFactory* c)
    {
        InitUnknown((IUnknown*)c);
        return c;
    }

    /// <summary>
    /// The factory's own count, raised with a plain read-modify-write.
    /// </summary>
    internal static uint ClassFactoryAddRef(OPCHDAClassFactory* c)
    {
        c->mRefCnt = (int)((uint)c->mRefCnt + 1u);
        uint i = (uint)c->mRefCnt;
        return i;
    }

    /// <summary>
    /// At zero the factory memory is freed with delete directly, with no destructor call, unlike
    /// the Delete* helpers. The count was read first.
    /// </summary>
    internal static uint ClassFactoryRelease(OPCHDAClassFactory* c)
    {
        c->mRefCnt = (int)((uint)c->mRefCnt - 1u);
        uint i = (uint)c->mRefCnt;
        if (i == 0)
        {
            delete(c);
        }

        return i;
    }

    /// <summary>
    /// objectCount is unsigned, so a call while it is 0 wraps to uint.MaxValue and unloading is
    /// then never allowed.
    /// </summary>
    internal static void ServerDestroyed()
    {
        objectCount -= 1u;
        OPCHDAServerUnload();
    }

    /// <summary>
    /// A nonzero fLock raises lockCount and zero lowers it. OPCHDAServerUnload is not called here,
    /// so dropping the last lock does not by itself trigger unload.
    /// </summary>
    internal static int ClassFactoryLockServer(OPCHDAClassFactory* c, int fLock)
    {
        if (fLock != 0)
        {
            lockCount += 1u;
        }
        else
        {
            lockCount -= 1u;
        }

        return 0;
    }

    internal static sbyte* WSTRtoSTR(sbyte* srct)
    {
        sbyte* o = null;
        if (srct != null)
        {
            char* p = (char*)srct;
            int s = (int)wcslen(p);
            if (0 != s)
            {
                // The length s is passed explicitly, so the measured size c excludes any
                // terminator. Example: three characters needing 3 bytes give c = 3.
                int c = WideCharToMultiByte(65001, 0, p, s, null, 0, null, null);
                if (c != 0)
                {
                    // One extra byte is allocated for the terminator added after the conversion.
                    sbyte* pc = (sbyte*)@new((uint)(c + 1));
                    c = WideCharToMultiByte(65001, 0, p, s, pc, c + 1, null, null);
                    if (c == 0)
                    {
                        delete(pc);
                    }
                    else
                    {
                        // Example: c = 3 writes the zero at pc[3], the last byte of the 4-byte
                        // buffer.
                        pc[c] = 0;
                        o = pc;
                    }
                }
            }
        }

        return o;
    }

    internal static int MessageBox(HWND__* hWnd, sbyte* lpText, sbyte* lpCaption, uint uType)
    {
        return MessageBoxA(hWnd, lpText, lpCaption, uType);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasDllMainReason()
    {
        // uint.MaxValue marks that no DllMain reason has been recorded.
        return __native_dllmain_reason != uint.MaxValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessAttach()
    {
        // True only when the recorded reason is 1.
        return __native_dllmain_reason == 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessDetach()
    {
        // True only when the recorded reason is 0.
        return __native_dllmain_reason == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasVcclritReason()
    {
        return __native_vcclrit_reason != uint.MaxValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsOutsideLoaderLock()
    {
        // True when no DllMain reason is recorded or when a vcclrit reason is set. Otherwise the
        // answer depends on the DllMain reason alone.
        if (__native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }

        // Example: reason 1 with no vcclrit reason gives false, while reason 2 gives true.
        return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    internal static int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsNativeStartup()
    {
        // True when per-process startup exists but is not done, or when native startup exists, is
        // not done and __native_startup_state is still __uninitialized. Example: native startup
        // pending while the state is already past __uninitialized gives false unless the
        // per-process part is pending.
        return HasPerProcessStartup() && !PerProcessStartupDone
            || HasNativeStartup() && !NativeStartupDone && __native_startup_state == __enative_startup_state.__uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ReadStartupFlag()
    {
        return StartupFlag;
    }

    /// <summary>
    /// These Reset helpers return each progress field to its starting value: 0, false or
    /// NOT_STARTED.
    /// </summary>
    internal static void ResetInitialized()
    {
        Initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        Uninitialized = 0;
    }

    internal static void ResetModuleFlag()
    {
        ModuleFlag = false;
    }

    internal static void ResetInitializedPerProcess()
    {
        InitializedPerProcess = Progress.State.NOT_STARTED;
    }

    internal static void ResetInitializedNative()
    {
        InitializedNative = Progress.State.NOT_STARTED;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        InitializedPerAppDomain = Progress.State.NOT_STARTED;
    }

    internal static void ResetInitializedVtables()
    {
        InitializedVtables = Progress.State.NOT_STARTED;
    }

    internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* pLanguageSupport)
    {
        // The message is set first, so a failure inside InitializeExitLists is reported with this
        // stage's text.
        SetGCHandleTarget(&pLanguageSupport->m_GCHandle,
           "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeExitLists();
    }

    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(LanguageSupport* pLanguageSupport)
    {
        // Sets this stage's failure text before OnDomainUnload is registered as the unload
        // handler.
        SetGCHandleTarget(&pLanguageSupport->m_GCHandle,
           "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(OnDomainUnload);
    }

    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// The flags are cleared after _exit_callback. _cexit runs only while CExitOwed is set, and the
    /// startup state is reset so native startup can run again.
    /// </summary>
    internal unsafe static int NativeExitCallback(void* cookie)
    {
        // Runs before the flags are cleared, so callbacks still see the startup flags as set.
        _exit_callback();
        PerProcessStartupDone = false;
        if (CExitOwed)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            CExitOwed = false;
        }

        NativeStartupDone = false;
        return 0;
    }

    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnDomainUnload(object source, EventArgs arguments)
    {
        // Returns at once when the module never initialized. Otherwise Interlocked.Exchange lets
        // only the first caller through, because only that caller sees the old value 0.
        if (Initialized == 0 || Interlocked.Exchange(ref Uninitialized, 1) != 0)
        {
            return;
        }

        // The app-exit callbacks run on every unload. RunNativeExit runs only when this decrement brings
        // ModuleCount to zero.
        bool lastModule = Interlocked.Decrement(ref ModuleCount) == 0;
        RunAppExitCallback();
        if (lastModule)
        {
            RunNativeExit();
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal unsafe static void Cleanup(LanguageSupport* pLanguageSupport, Exception innerException)
    {
        try
        {
            bool lastModule = Interlocked.Decrement(ref ModuleCount) == 0;
            RunAppExitCallback();
            if (lastModule)
            {
                RunNativeExit();
            }
        }
        catch (Exception innerException2)
        {
            ThrowNestedModuleLoadException(innerException, innerException2);
        }
        catch
        {
            // The catch without a type covers thrown objects that do not derive from Exception,
            // with no second exception to pass on.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal unsafe static void Initialize(LanguageSupport* pLanguageSupport)
    {
        // Records whether ModuleCount has been raised, so the catch blocks know whether Cleanup
        // has anything to undo.
        bool flag = false;
        // Prepares the constrained region ahead of time, so the finally block below can run
        // without being cut short by out-of-memory or thread aborts.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Done before anything else that can fail, so the handle already holds a message when
            // ThrowModuleLoadException reads it.
            SetGCHandleTarget(&pLanguageSupport->m_GCHandle, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // The increment and the flag run inside a finally block, so nothing can interrupt
                // the pair. The flag is true exactly when ModuleCount has been raised, and the catch blocks
                // call Cleanup only then, so the counter is never decremented without a matching
                // increment.
                Interlocked.Increment(ref ModuleCount);
                flag = true;
            }

            // Any stage inside may replace the handle's text, so a later failure reports the most
            // recent stage's message.
            InitializeModule(pLanguageSupport);
        }
        catch (Exception ex3)
        {
            if (flag)
            {
                Cleanup(pLanguageSupport, ex3);
            }

            // The message is read back from the GC handle, not fixed here, so it names the stage
            // that set it last.
            ThrowModuleLoadException(GetGCHandleTarget(&pLanguageSupport->m_GCHandle), ex3);
        }
        catch
        {
            if (flag)
            {
                Cleanup(pLanguageSupport, null);
            }

            ThrowModuleLoadException(GetGCHandleTarget(&pLanguageSupport->m_GCHandle), null);
        }
    }

    internal static LanguageSupport* ConstructLanguageSupport(LanguageSupport* pLanguageSupport)
    {
        // The handle must exist before any SetGCHandleTarget call, because those calls dereference
        // the stored value.
        AllocGCHandle(&pLanguageSupport->m_GCHandle);
        return pLanguageSupport;
    }

    internal static void DestructLanguageSupport(LanguageSupport* pLanguageSupport)
    {
        // Pairs with ConstructLanguageSupport and leaves the stored handle value at 0.
        FreeGCHandle(&pLanguageSupport->m_GCHandle);
    }

    [DebuggerStepThrough]
    internal static _GCHandle* AllocGCHandle(_GCHandle* pGCHandle)
    {
        // Allocates a normal handle with no target. Its value is then stored as a 4-byte int, so
        // this layout holds only where handle values fit in 32 bits.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(int*)pGCHandle = (int)intPtr.ToPointer();
        return pGCHandle;
    }

    [DebuggerStepThrough]
    internal static void FreeGCHandle(_GCHandle* pGCHandle)
    {
        // Rebuilds the GCHandle from the stored int, frees it, and then zeroes the slot so the old
        // value is not used again.
        IntPtr value = new(*(int*)pGCHandle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Free();
        *(int*)pGCHandle = 0;
    }

    [DebuggerStepThrough]
    internal static _GCHandle* SetGCHandleTarget(_GCHandle* pGCHandle, string error)
    {
        // Replaces the handle's target with the given string, which is the text a later load
        // failure will report.
        IntPtr value = new(*(int*)pGCHandle);
        GCHandle gCHandle = (GCHandle)value;
        gCHandle.Target = error;
        return pGCHandle;
    }

    internal static string GetGCHandleTarget(_GCHandle* pGCHandle)
    {
        IntPtr value = new(*(int*)pGCHandle);
        GCHandle gCHandle = (GCHandle)value;
        // The cast expects the target to be a string or null, as SetGCHandleTarget leaves it.
        return (string)gCHandle.Target;
    }

    internal static void RegisterAppDomainExit()
    {
        // Registers ResetModuleState as an app-domain exit callback through _atexit_m_appdomain.
        _atexit_m_appdomain(&ResetModuleState);
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureInitialized()
    {
        // Initialization is attempted only when IsStartupFlagSet reports false, and the return value reflects
        // the state after that attempt.
        if (!IsStartupFlagSet())
        {
            SetStartupFlag();
        }

        return IsStartupFlagSet();
    }

    [DebuggerStepThrough]
    internal static int _initatexit_m()
    {
        int result = 0;
        if (EnsureInitialized())
        {
            // Reserves 128 bytes of unmanaged memory. With begin equal to end the list starts
            // empty, and 32 is its slot count.
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_m = _encode_pointer(intPtr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }

        // Returns 1 only when the startup flag ended up set. Otherwise it returns 0 and nothing is
        // allocated.
        return result;
    }

    [DebuggerStepThrough]
    internal static int _initatexit_app_domain()
    {
        // Same setup as _initatexit_m for the app-domain list, but 1 is returned even when
        // EnsureInitialized fails and nothing was allocated.
        if (EnsureInitialized())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = _encode_pointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }

        return 1;
    }

    [DebuggerStepThrough]
    internal static void InitGCHandleRef(_GCHandleRef* pGCHandleRef, object value)
    {
        *(int*)pGCHandleRef = 0;
        AllocGCHandleRef(pGCHandleRef, value);
    }

    [DebuggerStepThrough]
    internal static ValueType GetGCHandleRefValue(_GCHandleRef* pGCHandleRef)
    {
        // The 4-byte slot holds the handle value, and 0 means no handle. In that case null is
        // returned.
        uint num = (uint)(*(int*)pGCHandleRef);
        if (num != 0)
        {
            IntPtr value = new(num);
            // Returns the GCHandle itself, boxed as ValueType, not the object it targets.
            return (ValueType)GCHandle.FromIntPtr(value);
        }

        return null;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // Taken from the module that defines ThisModule, so tokens resolve against this module's
        // metadata.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    internal static delegate *<void*> ResolveFunctionPointer(delegate *<void*> methodToken)
    {
        // The pointer's bits are read as a 32-bit method token, resolved in this module, and the
        // method's native entry address is returned as a function pointer.
        IntPtr intPtr = GetThisModuleHandle().ResolveMethodHandle((int)(uint)methodToken).GetFunctionPointer();
        return (delegate *<void*>)intPtr.ToPointer();
    }
}
