/*
 * Sets Utils.filePath from the first argument, if one is given, then starts a new Utils.
 */
using System;

namespace OP_ImportFakturXLS
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Utils.filePath = args[0];
            }
            new Utils().start();
        }
    }
}
