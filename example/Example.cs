/*
 * Prints the trial and registration state of a License built from the file path in the first
 * argument. With three arguments it also checks a key online against a URL; with two it opens a
 * URL.
 */
using System;

namespace EmployeeMonitor
{
    class Example
    {
        static void Main(string[] args)
        {
            License license = new License(args[0], "EmployeeMonitor", 30, 1);
            Console.WriteLine("Registered: " + license.IsRegistered());
            Console.WriteLine("Days left: " + license.GetDaysLeft());
            Console.WriteLine("Expired: " + license.IsSoftwareExpired());
            Console.WriteLine("Licenses: " + license.intNumberOfLicenses);
            // Argument count picks the extra action.
            if (args.Length == 3)
                Console.WriteLine("Key accepted: " + license.ValidateKeyOnline(args[1], args[2]));
            else if (args.Length == 2)
                license.NavigateToURL(args[1]);
        }
    }
}
