// The example host: loads the plug-in, builds a round on the host's network, then reads one player action a
// line from standard input and prints what the player would see.
using System.Globalization;
using UnityEngine;

var round = new Round();
Console.WriteLine("Actions: land, orbit, goto N, walk X Y Z, take oil|fuse|apparatus VALUE|nothing, press, release, wait SECONDS,");
Console.WriteLine("explode X Y Z KILL DAMAGE, lightning X Y Z, route FARE, confirm, save, fired, shop, quit.");
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Parses with the invariant culture, so "1.5" reads the same under any locale; a non-number
    // throws FormatException and a missing word throws IndexOutOfRangeException, and both are
    // caught below.
    float At(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    Vector3 Point() => new(At(1), At(2), At(3));
    try
    {
        switch (words.FirstOrDefault())
        {
            // A blank or all-space line splits to no words, so it is skipped without advancing
            // time.
            case null: continue;
            case "land": round.Land(); break;
            case "orbit": round.Orbit(); break;
            // The cast truncates, so "goto 2.7" goes to 2.
            case "goto": round.Goto((int)At(1)); break;
            case "walk": round.Walk(Point()); break;
            // The value is optional and defaults to 0, so "take oil" calls Take("oil", 0).
            case "take": round.Take(words[1], words.Length > 2 ? (int)At(2) : 0); break;
            case "press": round.Press(); break;
            case "release": round.Release(); break;
            case "wait": round.Wait(At(1)); break;
            case "explode": round.Explode(Point(), At(4), At(5)); break;
            case "lightning": round.Lightning(Point()); break;
            case "route": round.Route((int)At(1)); break;
            case "confirm": round.Confirm(); break;
            case "save": round.Save(); break;
            case "fired": round.Fired(); break;
            case "shop": Round.Shop(); break;
            case "quit": return;
            default: Console.WriteLine("Unknown action: " + words[0]); continue;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidOperationException)
    {
        // A rejected action skips the time step and Watch, so the round is left as it was.
        Console.WriteLine("Bad action: " + line);
        continue;
    }
    // Time goes on while the player acts.
    if (words[0] != "wait") round.Wait(.05f);
    round.Watch();
}
