/*
 * Runs a sequence of device commands given on the command line, or prints a help table when there
 * are no arguments. Main prints a banner, opens one Commander and then walks the arguments. Each
 * command name is followed by a fixed number of parameters, and each command passes them as raw
 * strings to the matching Commander method. Commands run strictly left to right. The first one
 * that does not report success ends the run, and a closing rule line is printed unless opening the
 * Commander failed.
 */
using System;
using System.Resources;


namespace O2cmd
{
    class Program
    {
        /// <summary>
        /// Reads args as a flat list of command names, each followed by its parameters, all sharing
        /// the single Commander opened before the loop.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("+----------------------------------------------------------------+" );
            Console.WriteLine("| ORIGA tool                                                v1.0 |" );
            Console.WriteLine("+----------------------------------------------------------------+" );
            Console.WriteLine("Copyright Evtelor Development Tools GmbH, 2012\n" );

            // With no arguments only the help table is shown, and no Commander is created or
            // opened.
            if( args.Length == 0 )
            {
              ShowHelp();
            }
            else
            {
              // execute commands
              bool succeeded;
              Commander c = new Commander();
              // If Open returns false, Main returns at once, so no command runs and the closing
              // separator at the end is skipped.
              if( false == c.Open() )
                return;

              // i always points at the next unread argument. Each case advances it past the
              // parameters it consumes, so the next loop pass reads a command name. For example,
              // "select 1 read-nvm 0x10 4" reads "select" (i becomes 1), passes "1" (i becomes 2),
              // then reads "read-nvm" (i becomes 3), passes "0x10" and "4", and i becomes 5,
              // ending the loop.
              int i = 0;
              while( i < args.Length ) 
              {
                string command = args[i];
                // From here i points just past the command name, at its first parameter if it has
                // one.
                i++;
                // Every path that makes no call, such as a missing parameter, leaves it false and
                // so ends the loop below.
                succeeded = false; // no successful command yet

                switch( command )
                {
                  case "reset":
                    // reset stick and ODC
                    succeeded = c.Reset();
                    break;
                  case "uid-search":
                    // search for UIDs
                    if( (args.Length - i) < 1 )
                    {
                      Console.WriteLine("ERROR: missing channel for UID search!" );
                      break;
                    }
                    else
                      succeeded = c.UidSearch( args[i++] );
                    break;
                  case "select":
                    // select device
                    if( (args.Length - i) < 1 )
                    {
                      Console.WriteLine("ERROR: missing index for select!" );
                      break;
                    }
                    else
                      succeeded = c.Select( args[i++] );
                    break;
                  case "read-nvm":
                    // read NVM
                    if( (args.Length - i) < 2 )
                    {
                      Console.WriteLine("ERROR: missing parameter for NVM read!" );
                      break;
                    }
                    else
                    {
                      // The two parameters are passed in command-line order. Incrementing i only
                      // after the call keeps both indices pointing at them.
                      succeeded = c.NvmRead( args[i], args[i+1] );
                      i += 2;
                    }
                    break;
                  case "write-nvm":
                    // write NVM
                    if( (args.Length - i) < 2 )
                    {
                      Console.WriteLine("ERROR: missing parameter for NVM write!" );
                      break;
                    }
                    else
                    {
                      succeeded = c.NvmWrite( args[i], args[i+1] );
                      i += 2;
                    }
                    break;
                  case "write-nvm-verify":
                    // write NVM and verify via MAC
                    if( (args.Length - i) < 2 )
                    {
                      Console.WriteLine("ERROR: missing parameter for NVM write and verify via MAC!" );
                      break;
                    }
                    else
                    {
                      succeeded = c.NvmVerify( args[i], args[i+1] );
                      i += 2;
                    }
                    break;
                  case "read-temp":
                    // read temperature
                    succeeded = c.TempRead();
                    break;
                  case "authenticate":
                    // authenticate
                    if( (args.Length - i) < 2 )
                    {
                      Console.WriteLine("ERROR: missing parameter for authenticate!" );
                      break;
                    }
                    else
                    {
                      succeeded = c.Authenticate( args[i], args[i+1] );
                      i += 2;
                    }
                    break;
                  case "odc":
                    // read ODC
                    succeeded = c.Odc();
                    break;
                  case "show-lifespan":
                    // read lifespan
                    succeeded = c.Lifespan();
                    break;
                  case "dec-lifespan":
                    // decrement lifespan
                    succeeded = c.LifespanDec();
                    break;
                  case "inc-lifespan":
                    // increment lifespan
                    succeeded = c.LifespanInc();
                    break;
                  case "reset-lifespan":
                    // reset lifespan counter
                    if( (args.Length - i) < 1 )
                    {
                      Console.WriteLine("ERROR: missing parameter for reset-lifespan!" );
                      break;
                    }
                    else
                      succeeded = c.LifespanReset( args[i++] );
                    break;
                  case "inc-transition":
                    // increment transition counter
                    succeeded = c.TransitionInc();
                    break;
                  case "lock-lifespan":
                    // lock lifespan counter forever
                    succeeded = c.LifespanLock();
                    break;
                  case "lock-nvm":
                    // lock NVM area
                    if( (args.Length - i) < 1 )
                    {
                      Console.WriteLine("ERROR: missing parameter for lock-nvm!" );
                      break;
                    }
                    else
                      succeeded = c.NvmLock( args[i++] );
                    break;
                  case "unlock-nvm":
                    // unlock NVM
                    if( (args.Length - i) < 1 )
                    {
                      Console.WriteLine("ERROR: missing parameter for unlock-nvm!" );
                      break;
                    }
                    else
                      succeeded = c.NvmUnlock( args[i++] );
                    break;
                  case "setpwd":
                    // set password
                    if( (args.Length - i) < 2 )
                    {
                      Console.WriteLine("ERROR: missing parameter for setpwd!" );
                      break;
                    }
                    else
                    {
                      succeeded = c.SetPassword( args[i], args[i+1] );
                      i += 2;
                    }
                    break;
                  case "help":
                    // show help
                    ShowHelp();
                    break;
                  default:
                    // An unknown word consumes no parameters and leaves succeeded false, so the
                    // loop stops after this message.
                    Console.WriteLine("ERROR: unknown command " + command + " -> ignore" );
                    break; 
                }

                // Execution stops at the first command that does not report success. Later
                // commands are never attempted, whether or not they depend on the failed one.
                if( !succeeded )
                  break; // stop execution
              }
            }

            // Reached after the help-only path and after the command loop, whether that loop
            // finished or stopped early.
            Console.WriteLine("------------------------------------------------------------------" );
        }

        /// <summary>
        /// Prints the command table with parameter names in the order Main consumes them, followed
        /// by a description of each parameter's format. It is used both when no arguments are given
        /// and for the "help" command.
        /// </summary>
        private static void ShowHelp()
        {
            // The columns are aligned with spaces, so new rows must keep the same widths to line
            // up.
            Console.WriteLine("Command          Parameter(s)     Description" );
            Console.WriteLine("-------          ------------     ---------------------------------" );
            Console.WriteLine("reset            ---              reset stick " );
            Console.WriteLine("uid-search       channel          search for UIDs" );
            Console.WriteLine("select           index            select ORIGA on the selected channel" );
            Console.WriteLine("read-nvm         address size     read NVM content" );
            Console.WriteLine("write-nvm        address data     write NVM content" );
            Console.WriteLine("write-nvm-verify address data     write NVM content and verify via MAC" );
            Console.WriteLine("read-temp        ---              read temperature" );
            Console.WriteLine("authenticate     ID bitcount      generate challenge" );
            Console.WriteLine("odc              ---              read/check ODC" );
            Console.WriteLine("show-lifespan    ---              read lifespan counter" );
            Console.WriteLine("dec-lifespan     ---              decrement lifespan counter" );
            Console.WriteLine("inc-lifespan     ---              increment lifespan counter" );
            Console.WriteLine("lock-lifespan    ---              lock lifespan counter" );
            Console.WriteLine("reset-lifespan   password         reset lifespan counter" );
            Console.WriteLine("inc-transition   ---              increment transition counter" );
            Console.WriteLine("lock-nvm         offset           lock NVM area [0-offset]" );
            Console.WriteLine("unlock-nvm       password         unlock NVM" );
            Console.WriteLine("setpwd           old-pwd new-pwd  set password" );
            Console.WriteLine("" );
            Console.WriteLine("Description of the parameters" );
            Console.WriteLine("-----------------------------" );
            // Lists the channel values that uid-search accepts.
            Console.WriteLine("channel          1:ORIGA, 2:ORIGA2");
            // The index refers to a result of an earlier uid-search in the same run, since all
            // commands share one Commander.
            Console.WriteLine("index            index from UID search result (1 or 2)" );
            Console.WriteLine("address          NVM address as hex (0x...) or decimal number" );
            Console.WriteLine("size             a hex (0x...) or decimal number" );
            Console.WriteLine("size             a hex (0x...) or decimal number" );
            // Data and ID are hexadecimal digit strings handed unchanged to the Commander methods.
            Console.WriteLine("data             byte string containing hex numbers (example 00A543bb0044711)" );
            Console.WriteLine("ID               byte string containing hex numbers (example 00A543bb0044711)");
            // For authenticate, the bit count follows the ID as the second parameter.
            Console.WriteLine("bitcount         ID size as bits (decimal number)" );
            Console.WriteLine("password         ?" );
            Console.WriteLine("old-pwd          old password" );
            Console.WriteLine("new-pwd          new password" );
            Console.WriteLine("" );
        }
    }
}
