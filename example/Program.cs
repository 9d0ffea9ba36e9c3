// Starts the mod as the game would, presses the menu entries given on the command line, runs a
// second of frames and tells what stands in the level.
using System;
using ValvaRel.Power;

Host.Boot();
Host.Ready();
foreach (var entry in args)
{
    Host.Press(entry);
    Host.Frames(1);
}
Host.Frames(60);
foreach (var item in PowerManager.Items)
    Console.WriteLine($"{item.kind}: cord colour {ElectricAssets.Colours[item.Colour].Name} ({item.Colour}), fed {item.Fed():0.##}");
