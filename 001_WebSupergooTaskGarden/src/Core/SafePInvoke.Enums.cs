using System;

namespace WebSupergoo.TaskGarden.Core {
internal static partial class SafePInvoke
{

#region PInvoke enumerations

[Flags]
public enum AccessRights : uint
{
    WINSTA_ALL_ACCESS = 0x37F,
    GENERIC_ALL = 0x10000000
}

[Flags]
public enum LogonFlags : uint
{
    LOGON_WITH_PROFILE = 0x1
}

[Flags]
public enum CreationFlags : uint
{
    CREATE_NO_WINDOW = 0x08000000
}

public enum JobObjectInfoClass
{
    JobObjectExtendedLimitInformation = 9
}

public enum StdHandle
{
    STD_OUTPUT_HANDLE = -11
}

[Flags]
public enum FileAccessT : uint
{
    GENERIC_WRITE = 0x40000000
}

[Flags]
public enum FileShareT : uint
{
    FILE_SHARE_READ = 0x1,
    FILE_SHARE_WRITE = 0x2
}

public enum CreationDispositionT : uint
{
    OPEN_EXISTING = 3
}

[Flags]
public enum FileAttributesT : uint
{
    FILE_ATTRIBUTE_NORMAL = 0x80
}

#endregion

}
}
