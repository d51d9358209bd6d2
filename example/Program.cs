/*
 * Runs one sign-in from the command line. It reads the name, password, service and policy, plus an
 * optional environment, extra post parameters and application GUID, and passes them to
 * WWTIDCRL40.init. It then calls startLogin, waits for canContinue, calls finishLogin and prints
 * each collected name=value pair. It exits with 2 on too few arguments, 1 on a refused or failed
 * sign-in, and 0 otherwise.
 */
using System;
using System.Threading;

namespace WWTidcrl40
{
    /// <summary>
    /// Does the COM caller's part: signs in with WWTIDCRL40 and prints the collected values.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: SignIn.exe NAME PASSWORD SERVICE POLICY [ENV [ADDPARAMS [APPGUID]]]");
                return 2;
            }

            // Optional arguments that are not given go to init as null.
            string env = args.Length > 4 ? args[4] : null;
            string addparams = args.Length > 5 ? args[5] : null;

            WWTIDCRL40 idcrl = new WWTIDCRL40();
            // The seven-argument init is used only when an application GUID is given.
            if (args.Length > 6)
            {
                idcrl.init(args[0], args[1], args[2], args[3], env, addparams, args[6]);
            }
            else
            {
                idcrl.init(args[0], args[1], args[2], args[3], env, addparams);
            }

            if (!idcrl.startLogin())
            {
                Console.Error.WriteLine("The sign-in was refused.");
                return 1;
            }

            // Polls every 100 ms at most 100 times, about 10 seconds in all; finishLogin is called
            // after that whatever canContinue last returned.
            for (int i = 0; i < 100 && !idcrl.canContinue(); i++)
            {
                Thread.Sleep(100);
            }

            if (!idcrl.finishLogin())
            {
                Console.Error.WriteLine("The sign-in failed.");
                return 1;
            }

            foreach (string name in idcrl.getProperties().Keys)
            {
                Console.WriteLine(name + "=" + idcrl.getProperty(name));
            }
            return 0;
        }
    }
}
