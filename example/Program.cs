// The host's part and no more: boots the stand-in game with the plug-in and plays one verb a line from standard input.
using System.Globalization;
using StandIn;
using UnityEngine;

using var game = Host.Boot(typeof(ProvisioningCache.Plugin).Assembly, System.Console.WriteLine);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 3, System.StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    System.Console.WriteLine("> " + line.Trim());
    // rest is the whole line after the verb, spaces included, so "build" and "join" keep a player
    // name with spaces. With the split capped at three parts, words[2] holds everything after the
    // second word.
    string rest = line.Trim().Substring(words[0].Length).Trim();
    switch (words[0])
    {
        case "quit": return;
        case "build": Report(game.Build("Provisioning Cache", words.Length > 1 ? rest : null), "Built.", "Not built."); break;
        case "remove": Report(game.Remove(), "Removed.", "Nothing to remove."); break;
        case "look": System.Console.WriteLine(game.Look()); break;
        case "use": Report(game.Use(), "Used.", "Nothing happened."); break;
        case "move": game.Move(Number(words, 1), Number(words, 2)); break;
        case "wait": game.Wait(Number(words, 1)); break;
        case "screen": System.Console.WriteLine(game.Screen()); break;
        case "click": game.Click((int)Number(words, 1)); break;
        // Text typed into a field may contain spaces because words[2] is the rest of the line.
        case "type": game.Type((int)Number(words, 1), words.Length > 2 ? words[2] : ""); break;
        case "esc": game.Press(KeyCode.Escape); break;
        case "press":
            if (System.Enum.TryParse(rest, true, out KeyCode key)) game.Press(key); else System.Console.WriteLine("No key named " + rest + ".");
            break;
        case "settings": game.OpenSettings(); System.Console.WriteLine(game.Screen()); break;
        case "radial": game.OpenRadial(); System.Console.WriteLine(game.Screen()); break;
        case "give": Report(game.Give(words.Length > 1 ? words[1] : "", (int)Number(words, 2)), "Given.", "It does not fit."); break;
        case "inventory": System.Console.WriteLine(game.Inventory()); break;
        case "setkey": game.SetKey(rest); break;
        case "join": game.Join(rest); break;
        case "drops": System.Console.WriteLine(game.Drops()); break;
        default: game.Command(line.Trim()); break;
    }
}

// Only the first word of a slot is read, so "move 4 5 x" gives 4 and 5. A missing or unreadable
// number gives 0, and the invariant culture reads "1.5" on any locale.
static float Number(string[] words, int index) =>
    words.Length > index && float.TryParse(words[index].Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0;

static void Report(bool done, string yes, string no) => System.Console.WriteLine(done ? yes : no);
