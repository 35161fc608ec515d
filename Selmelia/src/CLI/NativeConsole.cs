/*
 * Sets up console input and output for a command-line run through kernel32 calls, then tears it
 * down. PrepareForCli decides whether to leave redirected standard handles alone, reuse an
 * existing console, attach to the parent's console or allocate a new one, and reports the outcome
 * in a NativeConsoleSession. Cleanup has to receive that session at the end so it frees only a
 * console the process allocated. The static CONIN$/CONOUT$ handles and the native-output flag are
 * shared state: InitializeConsoleHandles sets them, DisposeConsoleHandles clears them, and the
 * TryWrite methods return false whenever they are unusable or a write fails.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Selmelia.CLI
{
    /// <summary>
    /// OwnsConsole is true only when AllocConsole created the console, and that is the case Cleanup
    /// frees; AttachedToParent records a successful attach to the parent's console.
    /// </summary>
    internal readonly struct NativeConsoleSession
    {
        public NativeConsoleSession(bool ownsConsole, bool attachedToParent)
        {
            OwnsConsole = ownsConsole;
            AttachedToParent = attachedToParent;
        }

        public bool OwnsConsole { get; }

        public bool AttachedToParent { get; }
    }

    internal static class NativeConsole
    {
        /// <summary>
        /// The first three are the Win32 values for "parent process", STD_OUTPUT_HANDLE and
        /// STD_ERROR_HANDLE; the rest are CreateFile access, share and disposition flags and
        /// GetFileType results.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;
        private const int StdOutputHandle = -11;
        private const int StdErrorHandle = -12;
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint OpenExisting = 3;
        private const uint FileTypeDisk = 0x00000001;
        private const uint FileTypeChar = 0x00000002;
        private const uint FileTypePipe = 0x00000003;

        /// <summary>
        /// The handles are replaced on every InitializeConsoleHandles and released in
        /// DisposeConsoleHandles; _useNativeConsoleOutput is true only while the CONOUT$ handle
        /// opened successfully.
        /// </summary>
        private static SafeFileHandle? _consoleInputHandle;
        private static SafeFileHandle? _consoleOutputHandle;
        private static bool _useNativeConsoleOutput;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetFileType(IntPtr hFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WriteConsole(
            SafeFileHandle hConsoleOutput,
            string lpBuffer,
            uint nNumberOfCharsToWrite,
            out uint lpNumberOfCharsWritten,
            IntPtr lpReserved);

        /// <summary>
        /// Gives the windowed executable a console for `--cli`: redirected output (pipes or files)
        /// keeps the standard handles; otherwise the parent's console is attached, or a new one is
        /// allocated when there is none, and output goes through CONOUT$.
        /// </summary>
        public static NativeConsoleSession PrepareForCli()
        {
            // The redirect check runs first: if stdout or stderr is a pipe or disk file, no
            // console is touched and the output keeps going to those targets.
            if (HasRedirectedStandardHandle(StdOutputHandle) || HasRedirectedStandardHandle(StdErrorHandle))
            {
                return new NativeConsoleSession(ownsConsole: false, attachedToParent: false);
            }

            // An existing console window is reused but not owned, so Cleanup will not free it.
            if (GetConsoleWindow() != IntPtr.Zero)
            {
                InitializeConsoleHandles();
                return new NativeConsoleSession(ownsConsole: false, attachedToParent: false);
            }

            var attached = AttachConsole(ATTACH_PARENT_PROCESS);
            // Allocation is tried only when attaching fails; if both fail, no handles are opened
            // and the TryWrite methods return false.
            var owns = !attached && AllocConsole();
            if (attached || owns)
            {
                InitializeConsoleHandles();
            }

            return new NativeConsoleSession(owns, attached);
        }

        /// <summary>
        /// Pending CliConsole output is completed and flushed before the handles are disposed, and
        /// FreeConsole runs only for a console this process allocated, leaving an attached parent
        /// console in place.
        /// </summary>
        public static void Cleanup(NativeConsoleSession session)
        {
            CliConsole.CompleteProgressLine();
            CliConsole.FlushAll();
            DisposeConsoleHandles();

            if (!session.OwnsConsole)
            {
                return;
            }

            FreeConsole();
        }

        public static bool TryWriteStdOut(string text)
        {
            return TryWriteToConsole(text);
        }

        public static bool TryWriteStdErr(string text)
        {
            // Writes through the same CONOUT$ handle as TryWriteStdOut, because the console has
            // one output buffer for both streams.
            return TryWriteToConsole(text);
        }

        /// <summary>
        /// Earlier handles are disposed first, so repeated calls do not keep stale handles. The
        /// input reader uses leaveOpen, so the field still owns the handle. If CONOUT$ fails,
        /// Console output and error are rebound to the standard streams with AutoFlush.
        /// </summary>
        private static void InitializeConsoleHandles()
        {
            DisposeConsoleHandles();

            try
            {
                _consoleInputHandle = CreateFile(
                    "CONIN$",
                    GenericRead,
                    FileShareRead | FileShareWrite,
                    IntPtr.Zero,
                    OpenExisting,
                    0,
                    IntPtr.Zero);

                _consoleOutputHandle = CreateFile(
                    "CONOUT$",
                    GenericWrite,
                    FileShareRead | FileShareWrite,
                    IntPtr.Zero,
                    OpenExisting,
                    0,
                    IntPtr.Zero);

                if (_consoleInputHandle is { IsInvalid: false })
                {
                    Console.SetIn(new StreamReader(new FileStream(_consoleInputHandle, FileAccess.Read), Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true));
                }

                _useNativeConsoleOutput = _consoleOutputHandle is { IsInvalid: false };
                if (!_useNativeConsoleOutput)
                {
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
                }
            }
            catch
            {
                // Any exception while opening handles turns native output off and rebinds all
                // three Console streams to the standard ones; a failure there too is ignored.
                _useNativeConsoleOutput = false;
                try
                {
                    Console.SetIn(new StreamReader(Console.OpenStandardInput()));
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
                }
                catch
                {
                    // Best-effort fallback. If the host does not support one of these
                    // streams, we keep the console's default writer.
                }
            }
        }

        /// <summary>
        /// Null or empty text counts as success without a native call. Longer text is written in
        /// chunks of 16 * 1024 = 16384 characters, so 40000 characters go as 16384, 16384 and 7232.
        /// The first failed chunk returns false, and chunks written before it stay on screen.
        /// </summary>
        private static bool TryWriteToConsole(string text)
        {
            if (!_useNativeConsoleOutput || _consoleOutputHandle is null || _consoleOutputHandle.IsInvalid)
            {
                return false;
            }

            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            const int chunkSize = 16 * 1024;
            int offset = 0;
            while (offset < text.Length)
            {
                int count = Math.Min(chunkSize, text.Length - offset);
                string chunk = text.Substring(offset, count);
                if (!WriteConsole(_consoleOutputHandle, chunk, (uint)chunk.Length, out _, IntPtr.Zero))
                {
                    return false;
                }

                offset += count;
            }

            return true;
        }

        private static void DisposeConsoleHandles()
        {
            // The flag is cleared before disposal, so TryWriteToConsole stops using the handles
            // first.
            _useNativeConsoleOutput = false;

            _consoleInputHandle?.Dispose();
            _consoleInputHandle = null;

            _consoleOutputHandle?.Dispose();
            _consoleOutputHandle = null;
        }

        /// <summary>
        /// A zero handle or INVALID_HANDLE_VALUE (-1) counts as not redirected, and only pipe or
        /// disk types count as redirected, so a character device such as a console does not.
        /// </summary>
        private static bool HasRedirectedStandardHandle(int stdHandle)
        {
            IntPtr handle = GetStdHandle(stdHandle);
            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
            {
                return false;
            }

            uint fileType = GetFileType(handle);
            if (fileType == FileTypePipe || fileType == FileTypeDisk)
            {
                return true;
            }

            return false;
        }
    }
}
