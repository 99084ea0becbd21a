// Stand-in for the C++/CLI runtime that the start-up code of Module1 (LanguageSupport,
// InitializeModule, DomainUnload, _initatexit_*, CookieToHandle, ResolveMethodPointer, the Reset*
// functions) names. A C# program never starts that code: these members only let it compile, and
// nothing here is called.

internal partial class Module1
{
    internal static bool dn;
    internal static bool dq;
    internal static bool du;
    internal static int dr;
    internal static uint ea;
    internal static unsafe delegate*<void>* eb;
    internal static unsafe delegate*<void>* ec;
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;

    internal static bool jm() { return false; }

    internal static bool jn() { return false; }

    internal static void jp() { }

    internal static unsafe void kd(LanguageSupport* e) { }

    internal static void kg() { }

    internal static void kq() { }

    internal static bool kr() { return false; }

    internal static void kt() { }

    internal static void _app_exit_callback() { }

    internal static void _exit_callback() { }

    internal static unsafe int _atexit_m_appdomain(delegate*<void> function) { return 0; }
}

internal enum __enative_startup_state
{
    __uninitialized
}

internal struct Progress
{
    internal enum State
    {
        Uninitialized
    }
}

internal class ThisModule { }

internal struct LanguageSupport { }

internal struct ak { }

internal struct ao { }

internal struct _EXCEPTION_POINTERS { }
