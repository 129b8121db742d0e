// Members of newer .NET that the launcher calls and .NET Framework 4.8 lacks, in the namespaces
// where the code looks for them.

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        PerMonitorV2 = 3,
    }

    internal static class ApplicationCompat
    {
        /// <summary>
        /// The extension block lets callers write Application.SetHighDpiMode(...) as if it were a
        /// static member of Application.
        /// </summary>
        extension(Application)
        {
            // On .NET Framework the DPI mode comes from the app's manifest, so this sets nothing.
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// Each call checks the OS again and picks kernel32 on Windows or libdl otherwise. A returned
    /// handle or address of 0 means failure.
    /// </summary>
    internal static class NativeLibrary
    {
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static bool TryLoad(string libraryPath, out nint handle)
        {
            // RTLD_NOW resolves all of the library's symbols at load time, so an unresolved
            // dependency makes TryLoad fail here.
            handle = IsWindows ? LoadLibrary(libraryPath) : dlopen(libraryPath, 2 /* RTLD_NOW */);
            return handle != 0;
        }

        public static bool TryGetExport(nint handle, string name, out nint address)
        {
            address = IsWindows ? GetProcAddress(handle, name) : dlsym(handle, name);
            return address != 0;
        }

        /// <summary>
        /// Pass only a handle that TryLoad returned. The result of the native call is ignored.
        /// </summary>
        public static void Free(nint handle)
        {
            if (IsWindows)
                FreeLibrary(handle);
            else
                dlclose(handle);
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern nint LoadLibrary(string path);

        /// <summary>
        /// ExactSpelling is needed because kernel32 exports GetProcAddress only under that name,
        /// with no A or W suffix. Export names are byte strings, hence Ansi.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern nint GetProcAddress(nint handle, string name);

        [DllImport("kernel32")]
        private static extern bool FreeLibrary(nint handle);

        [DllImport("libdl.so.2")]
        private static extern nint dlopen(string path, int flags);

        [DllImport("libdl.so.2")]
        private static extern nint dlsym(nint handle, string name);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(nint handle);
    }
}

namespace System
{
    internal static class StringCompat
    {
        extension(StringSplitOptions)
        {
            // The value 2 doesn't overlap RemoveEmptyEntries (1), so Split can test the two flags
            // separately when they are combined.
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(string)
        {
            public static string Join(char separator, IEnumerable<string> values) =>
                string.Join(separator.ToString(), values);
        }

        // Trims each piece when TrimEntries is set, then drops empty pieces for RemoveEmptyEntries.
        public static string[] Split(this string text, char separator, StringSplitOptions options)
        {
            var pieces = text.Split(separator).AsEnumerable();
            if ((options & StringSplitOptions.TrimEntries) != 0)
                pieces = pieces.Select(piece => piece.Trim());
            // Trimming runs first, so with both flags " a , ,b" gives ["a","b"]: the " " piece
            // becomes empty and is then dropped.
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0)
                pieces = pieces.Where(piece => piece.Length > 0);
            // The Select and Where steps are lazy and only run here.
            return pieces.ToArray();
        }
    }
}
