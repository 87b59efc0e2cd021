/*
 * Collects helpers used across the core: a DEBUG-only file logger, exception helpers for results
 * that cross a remoting boundary, reflection helpers that list a method's parameter types, a file
 * ACL grant, and disposable scope objects that hold a ReaderWriterLock read or write lock until
 * disposed, as TicketMachine uses them.
 */
#define FINALIZE
#define CODE
#define ALLOCATE
#define THREADS

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

[module: SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Scope="type", Target="WebSupergoo.TaskGarden.Core.Utils"
   , Justification="Utility library.")]


namespace WebSupergoo.TaskGarden.Core
{
    static internal partial class Utils
    {
        /// <summary>
        /// Latches to true after the first failed append, after which every DebugLog call returns
        /// at once.
        /// </summary>
        static bool sLogFailed = false;

        /// <summary>
        /// Calls are removed, arguments included, from builds without DEBUG defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugLog(string message, string fileName)
        {
            if(sLogFailed)
            {
                return;
            }

            // Only the %TEMP% reference in the second argument is expanded, so the log file sits
            // directly in the temp directory under fileName.
            string dir = SafeUtils.ExpandEnvironmentVariables("AgileDebug", "%TEMP%");
            if( !Directory.Exists(dir) )
            {
                Directory.CreateDirectory(dir);
            }

            string fullPath = Path.Combine(dir, fileName);
            if( !File.Exists(fullPath) )
            {
                File.WriteAllText(fullPath, String.Empty);
            }

            try
            {
                // Each entry is one line made of the long date, the long time, a dash and then the
                // message, formatted with the invariant culture.
                File.AppendAllText(fullPath, String.Format(CultureInfo.InvariantCulture, "{0} {1} - {2}" + Environment.NewLine, DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), message));
            }
            catch(Exception)
            {
                sLogFailed = true;
            }
        }
    }
}


namespace WebSupergoo.TaskGarden.Core
{
    internal static partial class Utils
    {
        #region Facility

        #region CLR Exceptions

        [SuppressMessage("Microsoft.Reliability", "CA2001"
            , Justification = "InvokeMember does not use any references from ptrs.")]
        public static int GetHRForException(Exception exc)
        {
            Type tp = typeof(Exception);

            // Reads HResult through reflection with non-public binding, so the property is found
            // whether it is public or protected.
            object hr = tp.InvokeMember("HResult",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty,
                null, exc, null);

            if (hr is int)
            {
                return (int)hr;
            }
            else
            {
                return HResults.E_UNEXPECTED;
            }
        }

        private static bool IsExceptionSerializable(Exception exc)
        {
            if (exc == null)
            {
                throw new ArgumentNullException();
            }

            // Walks the whole InnerException chain, and a single type not marked serializable
            // anywhere in it makes the exception unfit to send.
            do
            {
                if (!exc.GetType().IsSerializable)
                {
                    return false;
                }

                exc = exc.InnerException;

            } while (exc != null);

            return true;
        }

        public static Exception SerializeException(Exception exc)
        {
            if (IsExceptionSerializable(exc))
            {
                return exc;
            }

            // Replaces an unserializable exception with a plain Exception carrying its ToString
            // text, which keeps the message and stack trace as text but loses the type. A null
            // argument throws ArgumentNullException from the check above.
            return new Exception("Object from remote instance cannot be serialized:" + exc.ToString());
        }
        #endregion 
#endregion

        public static Type[] GetParameterTypes(MethodBase method)
        {
            ParameterInfo[] paramInfos = method.GetParameters();
            Type[] types = new Type[paramInfos.Length];

            for (int j = 0; j < paramInfos.Length; j++)
            {
                types[j] = paramInfos[j].ParameterType;
            }

            return types;
        }

        public static Type[] GetParameterTypes(Type instanceType, MethodBase method)
        {
            ParameterInfo[] paramInfos = method.GetParameters();
            // One extra slot holds the instance type at index 0; for example, a method taking
            // (int, string) gives [instanceType, int, string].
            Type[] types = new Type[paramInfos.Length + 1];
            types[0] = instanceType;

            for (int j = 0; j < paramInfos.Length; j++)
            {
                types[j + 1] = paramInfos[j].ParameterType;
            }

            return types;
        }


        public static void GrantReadAndExecute(string fileName, string userName)
        {
            FileSecurity sec = File.GetAccessControl(fileName);
            sec.AddAccessRule( new FileSystemAccessRule( userName, FileSystemRights.ReadAndExecute, AccessControlType.Allow ));
            // The new Allow rule is added to the file's existing rules and takes effect only when
            // the modified security is written back here.
            File.SetAccessControl( fileName, sec );
        }
    }

    internal static partial class Utils
    {
        public sealed class RWLockReader : IDisposable
        {
            ReaderWriterLock _lock;

            public RWLockReader(ReaderWriterLock l, int millisecondsTimeout)
            {
                _lock = l;
                // Blocks up to the timeout and throws ApplicationException if the lock isn't
                // acquired; Dispose must then be called once, usually through using, to release
                // the lock.
                _lock.AcquireReaderLock(millisecondsTimeout);
            }

            public void Dispose()
            {
                _lock.ReleaseReaderLock();
            }
        }

        public sealed class RWLockWriter : IDisposable
        {
            ReaderWriterLock _lock;

            public RWLockWriter(ReaderWriterLock l, int millisecondsTimeout)
            {
                _lock = l;
                _lock.AcquireWriterLock(millisecondsTimeout);
            }

            public void Dispose()
            {
                _lock.ReleaseWriterLock();
            }
        }
    }
}
