/*
 * Sends a caller-owned byte buffer unchanged to a Windows printer through the print spooler.
 * SendBytesToPrinter opens the printer, starts a RAW document and a page, writes the bytes, then
 * ends the page and document. Each step runs only if the one before it succeeded. The printer
 * handle is closed in a finally block, and the result is true only when the write succeeded and
 * the spooler took every byte.
 */
using System;
using System.Runtime.InteropServices;

namespace DorriTix
{
    /// <summary>
    /// Envía bytes tal cual a una impresora de Windows a través de la cola de impresión
    /// (documento de tipo "RAW"). Se usa para abrir el cajón con ESC p 0 25 250.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Field order and Unicode strings match the Win32 DOC_INFO_1W structure that
        /// StartDocPrinter expects at level 1; pOutputFile stays null, so the job goes to the
        /// printer rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        /// <summary>
        /// The W entry points together with CharSet.Unicode make strings travel as UTF-16, matching
        /// the DOCINFO layout.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFO di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Manda 'count' bytes desde 'bytes' a la impresora 'printerName'.
        /// true si la cola los ha aceptado todos.
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, IntPtr bytes, int count)
        {
            // Invalid arguments return false before the spooler is touched.
            if (string.IsNullOrEmpty(printerName) || bytes == IntPtr.Zero || count <= 0)
                return false;

            IntPtr hPrinter;
            // If opening fails there is no handle to close, so the method returns before the try
            // block.
            if (!OpenPrinter(printerName.Normalize(), out hPrinter, IntPtr.Zero))
                return false;

            bool enviado = false;
            try
            {
                // The RAW data type makes the spooler pass the bytes to the printer without
                // rendering them through the driver.
                DOCINFO di = new DOCINFO { pDocName = "DorriTix RAW", pDataType = "RAW" };
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        int escritos;
                        // A short write counts as failure, e.g. count 5 with 3 written gives
                        // false. The page is still ended either way.
                        enviado = WritePrinter(hPrinter, bytes, count, out escritos) && escritos == count;
                        EndPagePrinter(hPrinter);
                    }
                    // Ends the document even when StartPagePrinter failed, so a started job is not
                    // left open.
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                // Runs even if a call above throws, so the handle from OpenPrinter is always
                // released.
                ClosePrinter(hPrinter);
            }
            return enviado;
        }
    }
}
