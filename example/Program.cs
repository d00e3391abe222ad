/*
 * Example host program: run from the folder that holds the leftover driver, osTool, upPackage and
 * app folders, it prepares the storage paths for the old resource folder given first and prints
 * them; given a relative path and an MD5 as well, it checks that one resource and prints the result.
 */
using System;
using ResourceHelperUtil;

namespace Example
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ResourceHelper.checkAndPrepareResourceFlow(args[0]);
            Console.WriteLine(ResourceHelper.getResourcePath());
            Console.WriteLine(ResourceHelper.getAppPath());
            if (args.Length >= 3) {
                Console.WriteLine(ResourceHelper.validateLocalResource(args[0], args[1], args[2]));
            }
        }
    }
}
