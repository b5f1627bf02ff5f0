// Stand-in for the game that the launcher installs and starts: it only records that it ran.
using System;
using System.IO;

static class Game {
  static void Main() { File.AppendAllText("game-started.txt", DateTime.Now.ToString("o") + Environment.NewLine); }
}
