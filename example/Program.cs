using System;

namespace emanual
{
    class Program
    {
        static string	version = "1.0";					// the example's own file version

        static void Main(string[] args)
        {
            Utility u = new Utility();

            u.WriteDT();									// first run
            u.WriteUN();									// owner
            u.WriteBB();									// trial time bomb
            u.WriteC();										// count this run

            if (args.Length > 0 && u.CheckP(args[0]))		// register behind the key check
            {
                u.WriteI();
                u.WriteFV(version);
            }

            Console.WriteLine("First run: " + u.ReadDT());
            Console.WriteLine("Owner: " + u.CheckUN());
            Console.WriteLine("Expired: " + u.CheckBB());
            Console.WriteLine("Runs left: " + u.CheckC());
            Console.WriteLine("Registered: " + u.CheckI(version));
        }
    }
}
