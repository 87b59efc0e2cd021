#define REFACTOR

#region Using directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

using Microsoft.Win32.SafeHandles;
using WebSupergoo.TaskGarden.Windows;

#endregion

[module: SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", Scope = "type", Target = "WebSupergoo.TaskGarden.Core.SafePInvoke"
   , Justification = "Expected names from SDK's.")]

namespace WebSupergoo.TaskGarden.Core {
[SecuritySafeCritical,
SuppressMessage("Microsoft.Portability", "CA1901:PInvokeDeclarationsShouldBePortable"
   , Justification="Our scenarios are all Windows NT and forward."),
SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke"
   , Justification="Risky.")]
internal static unsafe partial class SafePInvoke
{

#region P/Invokes

[SuppressUnmanagedCodeSecurity]
private static class UNSAFE
{
    [DllImport("kernel32.dll")]
    internal static extern void ExitProcess(uint exitCode);

    [DllImport("kernel32.dll")]
    internal static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern bool GetExitCodeProcess(
        IntPtr hProcess,
        out uint outExitCode);

    [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)
    , SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments"
         , Justification="Necessary for Unicode build, too."),]
    internal static extern bool SetDllDirectory(
        string pathName);

    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern bool CloseHandle(
        IntPtr hObject);

    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern bool DuplicateHandle(
        IntPtr hSourceProcessHandle,
        IntPtr hSourceHandle,
        IntPtr hTargetProcessHandle,
        out IntPtr outTargetHandle,
        uint desiredAccess,
        bool inheritHandle,
        uint options);

    [DllImport( "kernel32.dll", SetLastError = true )]
    internal static extern uint WaitForSingleObject(
        IntPtr hHandle,
        uint milliseconds);

    [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)
    , SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments"
         , Justification="Necessary for Unicode build, too."),]
    internal static extern SafeFileHandle CreateFile(
        string fileName,
        FileAccessT desiredAccess,
        FileShareT shareMode,
        IntPtr securityAttributes,
        CreationDispositionT creationDisposition,
        FileAttributesT flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)
    , SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments"
         , Justification="Necessary for Unicode build, too."),]
    internal static extern bool DeleteFile(
        string fileName);

    [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)
    , SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments"
         , Justification="Necessary for Unicode build, too."),]
    internal static extern IntPtr CreateJobObject(
        IntPtr jobAttributes,
        string name);

    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern bool SetInformationJobObject(
        IntPtr hJob,
        JobObjectInfoClass jobObjInfoClass,
        IntPtr jobObjInfo,
        uint jobObjInfoLen);

    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern bool AssignProcessToJobObject(
        IntPtr hJob,
        IntPtr hProcess);


#if REFACTOR
    [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)
    , SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments"
         , Justification="Necessary for Unicode build, too."),]
    internal static extern SafeWindowDesktopHandle CreateDesktop(
        string desktop,
        string device,
        string devmode,
        uint flags,
        AccessRights desiredAccess,
        IntPtr securityAttributes);

    [DllImport("user32.dll", SetLastError=true)]
    internal static extern bool CloseDesktop(
        IntPtr hDesktop);

    [DllImport("user32.dll", SetLastError=true)]
    internal static extern IntPtr GetThreadDesktop(
        uint threadId);

    [DllImport("user32.dll", SetLastError=true)]
    internal static extern bool SetThreadDesktop(
        SafeWindowDesktopHandle hDesktop);


    [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)
    , SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments"
         , Justification="Necessary for Unicode build, too."),]
    internal static extern SafeWindowStationHandle CreateWindowStation(
        string winSta,
        uint flags,
        AccessRights desiredAccess,
        IntPtr securityAttributes);

    [DllImport("user32.dll", SetLastError=true)]
    internal static extern bool CloseWindowStation(
        IntPtr hWinsta);

    [DllImport("user32.dll", SetLastError=true)]
    internal static extern IntPtr GetProcessWindowStation();

    [DllImport("user32.dll", SetLastError=true)]
    internal static extern bool SetProcessWindowStation(
        SafeWindowStationHandle hWinSta);


    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode, ExactSpelling=true)]
    internal static extern bool CreateProcessWithLogonW(
        string userName,
        string domain,
        string password,
        LogonFlags logonFlags,
        string applicationName,
        string commandLine,
        CreationFlags creationFlags,
        uint environment,
        string currentDirectory,
        [In] ref StartupInfo startupInfo,
        out ProcessInformation outProcessInformation);

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    internal static extern bool CreateProcessAsUser(
        SafeUserTokenHandle hToken,
        string applicationName,
        string commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inheritHandles,
        CreationFlags creationFlags,
        IntPtr environment,
        string currentDirectory,
        [In] ref StartupInfo startupInfo,
        out ProcessInformation outProcessInformation);

    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern SafeFileHandle GetStdHandle(
        StdHandle stdHandle);

    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern bool SetStdHandle(
        StdHandle stdHandle,
        SafeFileHandle handle);

#endif
}

#endregion

#region PInvoke constants

public const uint STILL_ALIVE = 259;

public const uint DUPLICATE_CLOSE_SOURCE = 1;
public const uint DUPLICATE_SAME_ACCESS = 2;

public const uint WAIT_ABANDONED = 128;
public const uint WAIT_OBJECT_0 = 0;
public const uint WAIT_TIMEOUT = 258;
public const uint WAIT_FAILED = 4294967295;

#endregion

#region Kernel

public static void ExitProcess( uint exitCode )
{
    UNSAFE.ExitProcess(exitCode );
}

public static IntPtr GetCurrentProcess()
{
    return UNSAFE.GetCurrentProcess();
}

public static uint GetCurrentThreadId()
{
    return UNSAFE.GetCurrentThreadId();
}

public static bool GetExitCodeProcess( IntPtr hProcess, out uint outExitCode)
{
    return UNSAFE.GetExitCodeProcess( hProcess, out outExitCode );
}

public static bool SetDllDirectory(
    string pathName )
{
    return UNSAFE.SetDllDirectory( pathName );
}

public static bool CloseHandle(
    IntPtr hObject )
{
    return UNSAFE.CloseHandle( hObject );
}

public static bool DuplicateHandle(
   IntPtr hSourceProcessHandle,
   IntPtr hSourceHandle,
   IntPtr hTargetProcessHandle,
   out IntPtr outTargetHandle,
   uint desiredAccess,
   bool inheritHandle,
   uint options )
{
   return UNSAFE.DuplicateHandle( hSourceProcessHandle, hSourceHandle, hTargetProcessHandle, out outTargetHandle, desiredAccess, inheritHandle, options);
}

public static uint WaitForSingleObject(
    IntPtr hHandle,
    uint milliseconds )
{
    return UNSAFE.WaitForSingleObject(hHandle, milliseconds );
}

public static SafeFileHandle CreateFile(
    string fileName,
    FileAccessT desiredAccess,
    FileShareT shareMode,
    IntPtr securityAttributes,
    CreationDispositionT creationDisposition,
    FileAttributesT flagsAndAttributes,
    IntPtr templateFile )
{
    return UNSAFE.CreateFile(fileName, desiredAccess, shareMode, securityAttributes, creationDisposition, flagsAndAttributes, templateFile );
}

public static bool DeleteFile(
    string fileName )
{
    return UNSAFE.DeleteFile( fileName );
}

public static IntPtr CreateJobObject(
    IntPtr jobAttributes,
    string name )
{
    return UNSAFE.CreateJobObject(jobAttributes, name);
}

public static bool SetInformationJobObject(
    IntPtr hJob,
    JobObjectInfoClass jobObjInfoClass,
    IntPtr jobObjInfo,
    uint jobObjInfoLen )
{
    return UNSAFE.SetInformationJobObject( hJob, jobObjInfoClass, jobObjInfo, jobObjInfoLen );
}

public static bool AssignProcessToJobObject(
    IntPtr hJob,
    IntPtr hProcess )
{
    return UNSAFE.AssignProcessToJobObject(hJob, hProcess);
}


#endregion

#region USER32

#if REFACTOR
public static SafeWindowDesktopHandle CreateDesktop(
    string desktop,
    string device,
    string devmode,
    uint flags,
    AccessRights desiredAccess,
    IntPtr securityAttributes )
{
   return UNSAFE.CreateDesktop( desktop, device, devmode, flags, desiredAccess, securityAttributes );
}


public static bool CloseDesktop(
    IntPtr hDesktop )
{
   return UNSAFE.CloseDesktop( hDesktop );
}

public static IntPtr GetThreadDesktop(
    uint threadId )
{
    return UNSAFE.GetThreadDesktop( threadId );
}

public static bool SetThreadDesktop(
    SafeWindowDesktopHandle hDesktop )
{
    return UNSAFE.SetThreadDesktop( hDesktop );
}


public static SafeWindowStationHandle CreateWindowStation(
    string winSta,
    uint flags,
    AccessRights desiredAccess,
    IntPtr securityAttributes )
{
   return UNSAFE.CreateWindowStation( winSta, flags, desiredAccess, securityAttributes );
}

public static bool CloseWindowStation(
    IntPtr hWinsta )
{
   return UNSAFE.CloseWindowStation( hWinsta );
}

public static IntPtr GetProcessWindowStation()
{
    return UNSAFE.GetProcessWindowStation();
}

public static bool SetProcessWindowStation(
    SafeWindowStationHandle hWinSta )
{
    return UNSAFE.SetProcessWindowStation( hWinSta );
}


public static bool CreateProcessWithLogonW(
    string userName,
    string domain,
    string password,
    LogonFlags logonFlags,
    string applicationName,
    string commandLine,
    CreationFlags creationFlags,
    uint environment,
    string currentDirectory,
    ref StartupInfo startupInfo,
    out ProcessInformation outProcessInformation )
{
    return UNSAFE.CreateProcessWithLogonW( userName, domain, password, logonFlags, applicationName, commandLine, creationFlags, environment, currentDirectory, ref startupInfo, out outProcessInformation );
}

public static bool CreateProcessAsUser(
    SafeUserTokenHandle hToken,
    string applicationName,
    string commandLine,
    IntPtr processAttributes,
    IntPtr threadAttributes,
    bool inheritHandles,
    CreationFlags creationFlags,
    IntPtr environment,
    string currentDirectory,
    ref StartupInfo startupInfo,
    out ProcessInformation outProcessInformation )
{
    return UNSAFE.CreateProcessAsUser( hToken, applicationName, commandLine, processAttributes, threadAttributes, inheritHandles, creationFlags, environment, currentDirectory, ref startupInfo, out outProcessInformation );
}

public static SafeFileHandle GetStdHandle(
    StdHandle stdHandle )
{
    return UNSAFE.GetStdHandle( stdHandle );
}

public static bool SetStdHandle( StdHandle stdHandle, SafeFileHandle handle )
{
    return UNSAFE.SetStdHandle( stdHandle, handle );
}

#endif

#endregion


#region Blittable Structures

public struct ProcessInformation
{
   public IntPtr process;
   public IntPtr thread;
   public int processId;
   public int threadId;
}

[SuppressMessage("Microsoft.Interoperability", "CA1901:DoNotMixBlittableAndNonblittableTypes"
    , Justification="Correct.")
, StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
public struct StartupInfo
{
   public int cb;
   public string reserved;
   public string desktop;
   public string title;
   public int x;
   public int y;
   public int xSize;
   public int ySize;
   public int xCountChars;
   public int yCountChars;
   public int fillAttribute;
   public int flags;
   public short showWindow;
   public short reserved2Count;
   public IntPtr reserved2;
   public IntPtr stdInput;
   public IntPtr stdOutput;
   public IntPtr stdError;
}

#endregion

}

}
