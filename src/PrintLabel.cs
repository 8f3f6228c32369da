/*
 * Moves raw bytes to and from a locally installed printer by name through the Windows print
 * spooler (winspool.drv). Each send or read opens the printer, wraps the transfer in a document,
 * and closes the printer again, so no handle is kept between calls.
 */
using System;
using System.Runtime.InteropServices;
namespace SlideSettings
{
    /// <summary>
    /// Raw byte transport to a printer on the local system, addressed by its spooler name
    /// </summary>
    public class PrintLabel
    {
        /// <summary>
        /// Spooler's DOC_INFO_1: the document name and its data type
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DocInfo
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DocInfo di);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ReadPrinter(IntPtr hPrinter, [Out] byte[] pBuf, Int32 cbBuf, out Int32 pNoBytesRead);

        /// <summary>
        /// Name of the printer on the local system
        /// </summary>
        public string Printer { get; set; }
        /// <summary>
        /// Path of the file PrintRawFile sends
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// Sends dwCount bytes at pBytes to the named printer as one RAW document of one page.
        /// True only when every byte was written.
        /// </summary>
        public bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            IntPtr hPrinter;
            Int32 dwWritten = 0;
            bool bSuccess = false;
            if (OpenPrinter(szPrinterName, out hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, new DocInfo { pDocName = "SlideSettings", pDataType = "RAW" }) != 0)
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten) && dwWritten == dwCount;
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            return bSuccess;
        }
        /// <summary>
        /// Reads up to count bytes of the named printer's reply into buffer with one read, inside
        /// a document named docName. True when the read call succeeded; bytesRead tells how many
        /// bytes came.
        /// </summary>
        public bool ReadBytesFromPrinter(string szPrinterName, byte[] buffer, int count, ref int bytesRead, string docName)
        {
            IntPtr hPrinter;
            bool bSuccess = false;
            if (OpenPrinter(szPrinterName, out hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, new DocInfo { pDocName = docName, pDataType = "RAW" }) != 0)
                {
                    bSuccess = ReadPrinter(hPrinter, buffer, count, out bytesRead);
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            return bSuccess;
        }
        /// <summary>
        /// Sends every byte of File to Printer. False, without an exception, when the file cannot
        /// be read.
        /// </summary>
        public bool PrintRawFile()
        {
            byte[] bytes;
            try
            {
                bytes = System.IO.File.ReadAllBytes(File);
            }
            catch (Exception)
            {
                return false;
            }
            IntPtr pBytes = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, pBytes, bytes.Length);
                return SendBytesToPrinter(Printer, pBytes, bytes.Length);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pBytes);
            }
        }
    }
}
