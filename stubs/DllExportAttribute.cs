// Stand-in for the unmanaged-export build tool's [DllExport] attribute. On Windows that tool
// rewrites the compiled assembly so the marked methods become native exports an installer can
// call; here it is only a marker and changes nothing.
namespace System.Runtime.InteropServices
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class DllExportAttribute : Attribute
    {
    }
}
