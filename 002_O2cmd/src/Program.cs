using System;
using System.Reflection;


namespace O2cmd
{
    /// <summary>
    /// Holds the entry point and the help text and keeps no state of its own, so everything a run
    /// needs lives in Main's locals and the Commander instance.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns void and sets no exit code, so the result of a run shows only in the console
        /// text.
        /// </summary>
        static void Main(string[] args)
        {
            int argIndex;
            Commander cmder;
            bool succeeded;
            // The version comes from the assembly name, and the length of ver.ToString() also
            // drives the banner padding below.
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            Version ver = assemblyName.Version;
            // Both strings start empty so the banner still prints when the assembly lacks either
            // attribute. The padding then counts the description as zero characters.
            string copyright = "";
            string descr = "";

            foreach (Attribute attr in Attribute.GetCustomAttributes(assembly))
            {
                // The test compares the exact runtime type, so a class derived from these
                // attribute types would not be picked up.
                if (attr.GetType() == typeof(AssemblyCopyrightAttribute))
                {
                    copyright = ((AssemblyCopyrightAttribute)attr).Copyright;
                }
                if (attr.GetType() == typeof(AssemblyDescriptionAttribute))
                {
                    descr = ((AssemblyDescriptionAttribute)attr).Description;
                }
            }
            // The padding loop below sizes the title line to match the width of this border.
            Console.WriteLine("+----------------------------------------------------------------+");
            Console.Write("| " + descr);
            for (int i = 2 + descr.Length; i < 64 - ver.ToString().Length - 1; i++)
            {
                Console.Write(" ");
            }
            Console.WriteLine("v" + ver.ToString() + " |");
            Console.WriteLine("+----------------------------------------------------------------+");
            Console.WriteLine("Copyright © Evtelor Development Tools GmbH, 2013");
            Console.WriteLine(copyright);
            Console.WriteLine("");
            // With no arguments only the help table is shown, and no Commander is created or
            // opened.
            if (args.Length == 0)
            {
                ShowHelp();
            }
            else
            {
                // A single Commander serves the whole run, and every command below calls into this
                // same instance.
                cmder = new Commander();
                // If Open reports failure the program returns at once. No command runs and the
                // closing separator is not printed.
                if (cmder.Open() == false)
                {
                    return;
                }
                // argIndex is advanced only inside the body. Each command takes its own name plus
                // as many following arguments as it consumes, so the next pass starts at the next
                // command word.
                for (argIndex = 0; argIndex < args.Length; )
                {
                    // This is reset on every pass so that a case which breaks out early, such as
                    // one with a missing parameter, counts as a failure.
                    succeeded = false;
                    // The post-increment reads the command word and leaves argIndex on its first
                    // parameter. For example, with args "reset select 1" the first pass reads
                    // reset and leaves argIndex at 1. The second pass reads select, uses args[2],
                    // then advances to 3, which ends the loop.
                    string command = args[argIndex++];

                    // String matching in a switch is ordinal and case-sensitive, so "Reset" or
                    // "RESET" falls through to the default case.
                    switch (command)
                    {
                        case "reset":
                            succeeded = cmder.Reset();
                            break;
                        case "uid-search":
                            // args.Length - argIndex is how many arguments remain after the
                            // command word. With none left, the command fails before Commander is
                            // called.
                            if (args.Length - argIndex < 1)
                            {
                                Console.WriteLine("ERROR: missing channel for UID search!");
                                break;
                            }
                            // The channel is passed as the raw string, and any parsing or range
                            // checking is left to Commander.
                            succeeded = cmder.UidSearch(args[argIndex]);
                            // Advancing after the call consumes the parameter whether or not the
                            // call succeeded. On failure the loop stops anyway.
                            argIndex++;
                            break;
                        case "select":
                            if (args.Length - argIndex < 1)
                            {
                                Console.WriteLine("ERROR: missing index for select!");
                                break;
                            }
                            succeeded = cmder.Select(args[argIndex]);
                            argIndex++;
                            break;
                        case "read-nvm":
                            // Two-parameter commands need both values present. argIndex moves on
                            // by 2 only after the call.
                            if ((args.Length - argIndex) < 2)
                            {
                                Console.WriteLine("ERROR: missing parameter for NVM read!");
                                break;
                            }
                            // For example, "read-nvm 0x10 8" passes "0x10" and "8" unchanged, in
                            // the order address then size.
                            succeeded = cmder.NvmRead(args[argIndex], args[argIndex + 1]);
                            argIndex += 2;
                            break;
                        case "write-nvm":
                            if ((args.Length - argIndex) < 2)
                            {
                                Console.WriteLine("ERROR: missing parameter for NVM write!");
                                break;
                            }
                            succeeded = cmder.NvmWrite(args[argIndex], args[argIndex + 1]);
                            argIndex += 2;
                            break;
                        case "write-nvm-verify":
                            if ((args.Length - argIndex) < 2)
                            {
                                Console.WriteLine("ERROR: missing parameter for NVM write and verify via MAC!");
                                break;
                            }
                            succeeded = cmder.NvmVerify(args[argIndex], args[argIndex + 1]);
                            argIndex += 2;
                            break;
                        case "read-temp":
                            succeeded = cmder.TempRead();
                            break;
                        case "authenticate":
                            if ((args.Length - argIndex) < 2)
                            {
                                Console.WriteLine("ERROR: missing parameter for authenticate!");
                                break;
                            }
                            // The ID comes first and the bit count second, in the same order as
                            // the help table.
                            succeeded = cmder.Authenticate(args[argIndex], args[argIndex + 1]);
                            argIndex += 2;
                            break;
                        case "odc":
                            succeeded = cmder.Odc();
                            break;
                        case "show-lifespan":
                            succeeded = cmder.Lifespan();
                            break;
                        case "dec-lifespan":
                            succeeded = cmder.LifespanDec();
                            break;
                        case "inc-lifespan":
                            succeeded = cmder.LifespanInc();
                            break;
                        case "reset-lifespan":
                            if ((args.Length - argIndex) < 1)
                            {
                                Console.WriteLine("ERROR: missing parameter for reset-lifespan!");
                                break;
                            }
                            succeeded = cmder.LifespanReset(args[argIndex]);
                            argIndex++;
                            break;
                        case "inc-transition":
                            succeeded = cmder.TransitionInc();
                            break;
                        case "lock-lifespan":
                            succeeded = cmder.LifespanLock();
                            break;
                        case "lock-nvm":
                            if ((args.Length - argIndex) < 1)
                            {
                                Console.WriteLine("ERROR: missing parameter for lock-nvm!");
                                break;
                            }
                            succeeded = cmder.NvmLock(args[argIndex]);
                            argIndex++;
                            break;
                        case "unlock-nvm":
                            if ((args.Length - argIndex) < 1)
                            {
                                Console.WriteLine("ERROR: missing parameter for unlock-nvm!");
                                break;
                            }
                            succeeded = cmder.NvmUnlock(args[argIndex]);
                            argIndex++;
                            break;
                        case "setpwd":
                            if ((args.Length - argIndex) < 2)
                            {
                                Console.WriteLine("ERROR: missing parameter for setpwd!");
                                break;
                            }
                            // The old password is the first argument and the new one the second.
                            // Swapping them on the command line swaps what Commander receives.
                            succeeded = cmder.SetPassword(args[argIndex], args[argIndex+1]);
                            argIndex += 2;
                            break;
                        // succeeded stays false here, so "help" shows the table and then stops
                        // any commands after it.
                        case "help":
                            ShowHelp();
                            break;
                        default:
                            // The unknown word is echoed back in the message so the user can see
                            // what was not recognised.
                            Console.WriteLine("ERROR: unknown command " + command + " -> ignore");
                            break;
                    }
                    // Any case that leaves succeeded false ends the run, and later arguments are
                    // never looked at. This includes a missing parameter, an unknown word and
                    // "help".
                    if (!succeeded)
                    {
                        break;
                    }
                }
                // This is printed whenever Open succeeded, whether the loop ran to the end or
                // stopped at a failing command.
                Console.WriteLine("------------------------------------------------------------------");
            }
        }
        /// <summary>
        /// Prints two fixed tables: the commands with their parameter lists, then the accepted
        /// format for each parameter name. It is text only and checks nothing. The real argument
        /// counts are enforced by the switch in Main, so any change to a command's parameters has
        /// to be made in both places.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine("Command          Parameter(s)     Description");
            Console.WriteLine("-------          ------------     ---------------------------------");
            Console.WriteLine("reset            ---              reset stick ");
            Console.WriteLine("uid-search       channel          search for UIDs");
            Console.WriteLine("select           index            select ORIGA on the selected channel");
            Console.WriteLine("read-nvm         address size     read NVM content");
            Console.WriteLine("write-nvm        address data     write NVM content");
            Console.WriteLine("write-nvm-verify address data     write NVM content and verify via MAC");
            Console.WriteLine("read-temp        ---              read temperature");
            Console.WriteLine("authenticate     ID bitcount      generate challenge");
            Console.WriteLine("odc              ---              read/check ODC");
            Console.WriteLine("show-lifespan    ---              read lifespan counter");
            Console.WriteLine("dec-lifespan     ---              decrement lifespan counter");
            Console.WriteLine("inc-lifespan     ---              increment lifespan counter");
            Console.WriteLine("reset-lifespan   password         reset lifespan counter");
            Console.WriteLine("inc-transition   ---              increment transition counter");
            Console.WriteLine("lock-nvm         offset           lock NVM area [0-offset]");
            Console.WriteLine("unlock-nvm       password         unlock NVM");
            Console.WriteLine("setpwd           old-pwd new-pwd  set password");
            Console.WriteLine("");
            Console.WriteLine("Description of the parameters");
            Console.WriteLine("-----------------------------");
            // Channel and index values are described here only; Main forwards them without
            // checking.
            Console.WriteLine("channel          1:ORIGA, 2:ORIGA2");
            Console.WriteLine("index            index from UID search result (1 or 2)");
            // Hex with a 0x prefix or decimal is what the help promises, but converting these
            // strings is left to Commander.
            Console.WriteLine("address          NVM address as hex (0x...) or decimal number");
            Console.WriteLine("size             a hex (0x...) or decimal number");
            Console.WriteLine("size             a hex (0x...) or decimal number");
            // Byte strings are written as continuous hex digits with no separators, as in this
            // example.
            Console.WriteLine("data             byte string containing hex numbers (example 00A543bb0044711)");
            Console.WriteLine("ID               byte string containing hex numbers (example 00A543bb0044711)");
            Console.WriteLine("bitcount         ID size as bits (decimal number)");
            Console.WriteLine("offset           a hex (0x...) or decimal number");
            Console.WriteLine("password         a hex (0x...) or decimal number");
            Console.WriteLine("old-pwd          old password");
            Console.WriteLine("new-pwd          new password");
            Console.WriteLine("");
        }
    }

}
