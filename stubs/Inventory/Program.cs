// Stand-in for the inventory program: says where it was started from and exits.
using System;

namespace SyleVia
{
    internal static class Program
    {
        public static void Main()
        {
            Console.WriteLine("ZENMEZO_Inventory started from " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
