using System;
using System.Threading;

namespace DOServer
{
    static class Program
    {
        // Tracks the orders whose patient names are typed on standard input, one a line.
        static void Main()
        {
            OrderLog.StatusUpdated += Console.WriteLine;
            OrderLog.StartOrderStatusMonitorThread();
            while (!OrderLog.RunThreads)
                Thread.Sleep(50);
            string line;
            while ((line = Console.ReadLine()) != null)
                OrderLog.LogNewOrder(line);
        }
    }
}
