// Stand-in for Windows' explorer.exe, which the launcher asks to open a folder: it only prints
// the folder it was given. The README's start command puts its folder on PATH.
using System;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("explorer stand-in: open " + string.Join(" ", args));
    }
}
