// Stand-in for the game ObvoDex.exe, which is not here. Program.StartGame starts it in the install
// folder; it only shows that it was started, by appending its arguments and its working folder to
// game-started.txt in that folder.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText("game-started.txt", string.Join(" ", args) + "|" + Environment.CurrentDirectory + Environment.NewLine);
    }
}
