/*
 * Preinstalls every .inf driver package found in the current working directory through the native
 * DIFxAPI library, then reports what happened. Main first registers a log callback so the
 * library's own events print straight to the console as they occur, while Main's progress lines
 * collect in a StringBuilder. That buffer is shown once in the finally block, so it still appears
 * after an exception: in a message box when the first argument is "/annoying", otherwise on the
 * console.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

namespace difxAppForms
{
    static class Program
    {
        /// <summary>
        /// Single-bit flags meant to be combined with OR; the preinstall call below uses REPAIR |
        /// SILENT | LEGACY_MODE, which is 0x1 | 0x2 | 0x10 = 0x13.
        /// </summary>
        const int DRIVER_PACKAGE_REPAIR = 0x00000001;
        const int DRIVER_PACKAGE_SILENT = 0x00000002;
        const int DRIVER_PACKAGE_FORCE = 0x00000004;
        const int DRIVER_PACKAGE_ONLY_IF_DEVICE_PRESENT = 0x00000008;
        const int DRIVER_PACKAGE_LEGACY_MODE = 0x00000010;
        const int DRIVER_PACKAGE_DELETE_FILES = 0x00000020;

        [DllImport("DIFxAPI.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int DriverPackagePreinstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags);

        [DllImport("DIFxAPI.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int DriverPackageUninstall ([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo, out bool pNeedReboot);

        /// <summary>
        /// The signature has to match the native callback, because the library invokes this
        /// delegate through a function pointer.
        /// </summary>
        public delegate void DIFLOGCALLBACK(DIFXAPI_LOG EventType, int ErrorCode, [MarshalAs(UnmanagedType.LPTStr)] String EventDescription, IntPtr CallbackContext);
        [DllImport("DIFxAPI.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int SetDifxLogCallback(DIFLOGCALLBACK LogCallback, IntPtr CallbackContext);

        // Held for the whole run, so the garbage collector cannot free the delegate that the
        // native side keeps calling.
        static readonly DIFLOGCALLBACK DIFLogCallback = DIFLogCallbackFunc;

        [STAThread]
        static void Main(string[] args)
        {
            StringBuilder sb = new StringBuilder();
            // It starts false and only becomes true inside the try, so output goes to the console
            // if anything fails before the argument check.
            bool showMessageBoxDialog = false;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                //
                // If the string '/annoying' is given for the first argument a message box is displayed
                //
		        showMessageBoxDialog = args.Length > 0 && args[0] == "/annoying";

                sb.Append("Setting log callback\n");
                // The callback is registered before any preinstall call, so events raised during
                // preinstall reach it. This is also the first call into the DLL, so a DLL built
                // for the wrong architecture surfaces here as BadImageFormatException.
                SetDifxLogCallback(DIFLogCallback, IntPtr.Zero);

                //
                // Preinstall all found .INF files
                //
                var foundInfFiles = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.inf");
                // With no .inf files the loop never runs, and the report holds only the callback
                // line and "Exit".
                foreach (var infFilePath in foundInfFiles)
                {
                    int flags = 0;

                    sb.AppendFormat("Precompiling driver package {0}\n", infFilePath);
                    sb.AppendFormat("Setting flags: DRIVER_PACKAGE_SILENT | DRIVER_PACKAGE_LEGACY_MODE | DRIVER_PACKAGE_REPAIR\n");

                    flags = DRIVER_PACKAGE_SILENT | DRIVER_PACKAGE_LEGACY_MODE | DRIVER_PACKAGE_REPAIR;

                    sb.AppendFormat("Calling DriverPackagePreinstall({0}, flags)\n", infFilePath);
                    // The status is recorded but not checked, so the loop carries on to the next
                    // package whatever the result.
                    int result = DriverPackagePreinstall(infFilePath, flags);
                    sb.AppendFormat("DriverPackagePreinstall result was {0}\n", result);
                } // foreach (var infFilePath in foundInfFiles)

                sb.Append("Exit");
            }
            catch (System.BadImageFormatException e)
            {
                // The specific catches must stay ahead of the System.Exception catch, because the
                // general one would otherwise take these exceptions first.
                sb.AppendLine("Possible attempt of running application with wrong version of DIFxAPI.dll according to system architecture.  Make sure that 64 bit systems runs with the amd64 bit version of DIFxAPI.dll. 32 bit systems must run with the x86 version of DIFxAPI.dll.\n");
                sb.AppendLine("Replace the existing DIFxAPI.dll with the correct version according to system architecture!\n");
                sb.AppendLine (e.Message);
            }
            catch (System.Runtime.InteropServices.SEHException e)
            {
                sb.AppendLine("SEHException caught\n");
		        sb.AppendLine (e.Message);
            }
            catch (System.Exception e)
            {
                sb.AppendLine("Exception caught\n");
		        sb.AppendLine (e.Message);
            }
            finally
            {
                // Running in finally means the collected text is shown on success and after any
                // caught exception alike.
                if (showMessageBoxDialog)
		        {
                    System.Windows.Forms.MessageBox.Show(sb.ToString());
                }
                else
	            {
                    System.Console.WriteLine(sb.ToString());
                }
            }
        } // Main

        /// <summary>
        /// Writes each event straight to the console, even when Main reports through a message box.
        /// EventType values outside the four enum members fall through the switch and print
        /// nothing. CallbackContext receives the IntPtr.Zero that Main registered.
        /// </summary>
        public static void DIFLogCallbackFunc(DIFXAPI_LOG EventType, int ErrorCode, String EventDescription, IntPtr CallbackContext)
        {
            switch (EventType)
            {
                case DIFXAPI_LOG.DIFXAPI_SUCCESS: System.Console.WriteLine("SUCCESS: {0}. Error code: {1}", new Object[] { EventDescription, ErrorCode }); break;
                case DIFXAPI_LOG.DIFXAPI_INFO: System.Console.WriteLine("INFO: {0}. Error code: {1}", new Object[] { EventDescription, ErrorCode }); break;
                case DIFXAPI_LOG.DIFXAPI_WARNING: System.Console.WriteLine("WARNING: {0}. Error code: {1}", new Object[] { EventDescription, ErrorCode }); break;
                case DIFXAPI_LOG.DIFXAPI_ERROR: System.Console.WriteLine("ERROR: {0}. Error code: {1}", new Object[] { EventDescription, ErrorCode }); break;
            }
        } // DIFLogCallbackFunc

    } // Program

    /// <summary>
    /// Enumeration of the log types in the log callback function
    /// </summary>
    public enum DIFXAPI_LOG
    {
        /// <summary>
        /// These numbers are compared against values passed in from native code, so they must keep
        /// their exact values.
        /// </summary>
        DIFXAPI_SUCCESS = 0,
        DIFXAPI_INFO = 1,
        DIFXAPI_WARNING = 2,
        DIFXAPI_ERROR = 3
    }

    /// <summary>
    /// Used as argument for DriverPackageUninstall API
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct INSTALLERINFO
    {
        /// <summary>
        /// Sequential layout marshals the fields in declaration order, so reordering them changes
        /// which native field receives each string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pApplicationId;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string pDisplayName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string pProductName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string pMfgName;
    }
} // difxAppForms
