/*
 * Forwards a few Marshal memory calls and reads environment variables under an asserted
 * EnvironmentPermission, so callers get these operations without holding that permission
 * themselves. The methods are independent and share no state.
 */
#define CODE
#define REFACTOR
#define SYNCRO

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;

using Microsoft.Win32;
using WebSupergoo.TaskGarden.Windows;

[module: SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", Scope="type", Target="WebSupergoo.TaskGarden.Core.SafeUtils"
   , Justification="Abbreviation(s) are well known.")]

[module: SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Scope="type", Target="WebSupergoo.TaskGarden.Core.SafeUtils"
   , Justification="Utility Library")]

namespace WebSupergoo.TaskGarden.Core {
[SecuritySafeCritical]
internal static class SafeUtils
{
    #region Marshal erasure

    /// <summary>
    /// Each Marshal wrapper passes its arguments straight through, and memory from AllocHGlobal
    /// must be released with Marshal_FreeHGlobal by its caller.
    /// </summary>
    public static IntPtr Marshal_AllocHGlobal(int size)
    {
        return System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
    }

    public static void Marshal_FreeHGlobal(IntPtr h)
    {
        System.Runtime.InteropServices.Marshal.FreeHGlobal(h);
    }

    public static void Marshal_StructureToPtr(object structure, IntPtr p, bool deleteOld)
    {
        System.Runtime.InteropServices.Marshal.StructureToPtr(structure, p, deleteOld);
    }

    public static void Marshal_Copy(byte[] source, int index, IntPtr dest, int length)
    {
        System.Runtime.InteropServices.Marshal.Copy(source, index, dest, length);
    }

    #endregion

    #region Safe Access Surface Area

    public static string GetEnvironmentVariable(string envVar)
    {
        EnvironmentPermission e = new EnvironmentPermission(EnvironmentPermissionAccess.Read, envVar);

        // The assertion covers only read access to the one named variable and lasts until this
        // method returns, so callers further up the stack need not hold the permission.
        e.Assert();

        return Environment.GetEnvironmentVariable(envVar);
    }

    public static string ExpandEnvironmentVariables(string envVar, string s)
    {
        // Read access is asserted for envVar alone, and expansion then runs over s, so the
        // assertion covers references in s to that one variable.
        EnvironmentPermission e = new EnvironmentPermission(EnvironmentPermissionAccess.Read, envVar);

        e.Assert();

        return Environment.ExpandEnvironmentVariables(s);
    }

    #endregion
}

}
