// Stand-in for the host program's log: writes each line to the console.
using System;

namespace Resto.Front.Api
{
    public sealed class Log
    {
        public void Info(string message)
        {
            Console.WriteLine(message);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            Console.WriteLine("ERROR " + string.Format(format, args));
        }
    }
}
