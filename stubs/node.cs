// Stand-in for the bundled Node.js runtime (node\node.exe) of the sample payload: pack.py builds it.
// The installer only runs `node.exe --version` and wants a v24 answer; the extracted payload has
// no exec bits, and Mono runs a .NET exe without one.
using System;

internal static class NodeStub
{
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--version")
        {
            Console.WriteLine("v24.0.0");
            return 0;
        }
        Console.Error.WriteLine("node stand-in: only --version is served");
        return 9;
    }
}
