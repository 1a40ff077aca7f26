/*
 * Application startup parses command-line arguments of the form /name:value into the static
 * CommandLineArgs table and resets the selected device descriptor to UNKNOWN. It then sends Debug
 * output to the console. Static fields hold memory sizes and speed/baud settings, and Select
 * replaces the shared descriptor.
 */
using System;
using System.Windows;

namespace Origa2
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static OrigaDescriptor selectedOriga;
        public static bool OrigaSelected { get; set;}

        private void app_Startup(object sender, StartupEventArgs e)
        {
            // If there are no args passed
            if (e.Args.Length == 0)
                return;
            // Reached only when arguments exist; with none, selectedOriga stays null until Select
            // is called.
            App.selectedOriga = new OrigaDescriptor(OrigaDescriptor.OrigaType.UNKNOWN);
            App.OrigaSelected = false;

            //Key-Value pair separated by :, look for characters and numbers
            string pattern = @"(?<argname>/\w+):(?<argvalue>\w+)";

            // For each input parameter.. add to hashtable
            System.Text.RegularExpressions.Match m;
            foreach (string arg in e.Args)
            {
                // The match is not anchored, so an argument only has to contain /name:value
                // somewhere, and \w+ allows only letters, digits and underscore.
                m = System.Text.RegularExpressions.Regex.Match(arg, pattern);
                if (!m.Success)
                {
                    // One malformed argument aborts the loop; pairs stored before it stay in the
                    // table.
                    throw new ArgumentException("The command line arguments are improperly formed. Use /argname:argvalue.");
                }
                // Keys keep the slash and are upper-cased while values keep their case, e.g.
                // /port:COM3 stores "/PORT" -> "COM3"; a repeated name overwrites the earlier
                // value.
                CommandLineArgs[m.Groups["argname"].Value.ToUpper()] = m.Groups["argvalue"].Value;
            }
            // Clearing first makes the console the only Debug listener.
            System.Diagnostics.Debug.Listeners.Clear();
            System.Diagnostics.Debug.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(System.Console.Out));
        }

        public static System.Collections.Hashtable CommandLineArgs = new System.Collections.Hashtable();

        public static int O1_NVM_PROTECTED = 64;
        public static int O1_NVM_UNPROTECTED = 64;
        public static int O2_NVM_PROTECTED = 256;
        public static int O2_NVM_UNPROTECTED = 512;
        public static int FILE_NVM_PROTECTED = 1024;
        public static int FILE_NVM_UNPROTECTED = 1024;
        public static int OrigaSpeed = 2;
        public static int OrigaBaud = 4;

        public static void Select(OrigaDescriptor.OrigaType type)
        {
          // Replaces only the descriptor; OrigaSelected is left unchanged.
          App.selectedOriga = new OrigaDescriptor(type);
        }
    }
}
