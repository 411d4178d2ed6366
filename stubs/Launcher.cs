/*
 * Starts the real program under Mono: hands Endpoint the stand-in audio engine, which writes what
 * it plays under played/ in the current directory, then runs Program's own entry point.
 */
using System;
using System.IO;

namespace Sada.Stubs
{
    internal static class Launcher
    {
        [STAThread]
        private static void Main()
        {
            Endpoint.Devices = new Engine(Path.Combine(Environment.CurrentDirectory, "played"));
            typeof(Program).Assembly.EntryPoint.Invoke(null, null);
        }
    }
}
