using System;
using RoguelikeScaling;
using RoguelikeScaling.Example;

// dotnet run --project example -- GAMEFOLDER, then one action a line on standard input.
var host = new GameHost(args.Length > 0 ? args[0] : "game");
host.LoadPlugins(typeof(RoguelikeScalingPlugin).Assembly);
Console.WriteLine(GameHost.Actions);

string line;
while (!host.Quit && (line = Console.ReadLine()) != null)
{
    if (line.Trim() == "quit") return;
    if (line.Trim().Length == 0) continue;

    Console.WriteLine(host.Do(line));
    host.RunFrames(60);
}

// At the end of input the game runs on until it quits, for at most ten minutes of frame clock.
host.RunFrames(10 * 60 * 60);
Console.WriteLine(host.Quit ? "The game quit." : "Ten minutes of frames passed; closing.");
