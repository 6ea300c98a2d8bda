namespace MireBex.Infrastructure
{
    using System.Runtime.InteropServices;

    public static partial class FileDialogs
    {
        /// <summary>The shell's FileOpenDialog coclass, used through IFileOpenDialog.</summary>
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialogCom
        {
        }
    }
}
