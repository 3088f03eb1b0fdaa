// Заглушка GridBot2: печатает версию своего файла и завершается.
using System;
using System.Diagnostics;
using System.Reflection;

namespace GridBot2
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("GridBot2 " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }
    }
}
