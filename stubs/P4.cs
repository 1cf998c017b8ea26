// Stand-in for LORVIVIO.SourceControl.Perforce.P4, the Perforce client: there is no server, so it
// prints each command it is given, for a user to see what would reach source control.
using System;

namespace LORVIVIO.SourceControl.Perforce
{
    public class P4
    {
        public void Connect()
        {
        }

        public void Run(string command, params string[] args)
        {
            Console.WriteLine(String.Format("p4 {0} {1}", command, String.Join(" ", args)));
        }

        public void Disconnect()
        {
        }
    }
}
