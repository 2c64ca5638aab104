// Runs the example host on a game folder (example/game by default) and prints each shown text as the
// game or the mod gives it, then as it is shown; then the menus again after the switch to English.
using System;
using ValheimModsFrench.Example;

var host = new GameHost(args.Length > 0 ? args[0] : "example/game");
host.Run();
Print("Shown in French");
host.SetLanguage("English");
Print("Menus after the switch to English");
host.Quit();

void Print(string title)
{
    Console.WriteLine();
    Console.WriteLine("== " + title + " ==");
    foreach (var text in host.Texts)
        if (title.StartsWith("Shown") || text.Kind == "menu" || text.Kind == "config")
            Console.WriteLine(text.Kind.PadRight(15) + text.Before + "\n" + "".PadRight(15) + "-> " + text.After);
}
