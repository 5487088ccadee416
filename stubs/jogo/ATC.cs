// Stand-in for the game: writes aberto.txt beside itself with its arguments and the folder it was
// started in, so that a run sees that the launcher started it.
using System;
using System.IO;

static class Jogo
{
    static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aberto.txt"),
            string.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n");
    }
}
