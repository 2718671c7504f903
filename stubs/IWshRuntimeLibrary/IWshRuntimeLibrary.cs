// Stand-in for the interop assembly that a COM reference to the Windows Script Host Object
// Model would generate. It declares only what StartupHelper calls, with the real identifiers, so
// the shortcut is made by Windows itself.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport]
    [Guid("41904400-BE18-11D3-A28B-00104BD35090")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        [DispId(1002)]
        object CreateShortcut(string PathLink);
    }

    [ComImport]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(1001)]
        string Description { get; set; }

        [DispId(1003)]
        string IconLocation { get; set; }

        [DispId(1005)]
        string TargetPath { get; set; }

        [DispId(1007)]
        string WorkingDirectory { get; set; }

        [DispId(2001)]
        void Save();
    }
}
