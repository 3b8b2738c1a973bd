// The start: plays the host's part for the mod. It starts the stand-in game in the current folder
// (BepInEx/config is written there), then reads one command a line and prints what a player sees.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Printed at start and again after any command Run rejects; each command word and argument
    /// count listed here has to match a case in Run.
    /// </summary>
    private const string Help =
        "Commands: wait S | key KEY | pad | use | look | goto X Z | give ITEM N | drop ITEM | pickup | inv | " +
        "buy N | close | kill | craft RECIPE | set SECTION KEY VALUE | player NAME | quit";

    private static void Main(string[] args)
    {
        // The value after --language picks the language; when the flag is missing or is the last
        // argument, English is used, so "--language German" gives German while a lone "--language"
        // falls back.
        int language = Array.IndexOf(args, "--language");
        string chosen = language >= 0 && language + 1 < args.Length ? args[language + 1] : "English";
        using GameHost game = new GameHost(Directory.GetCurrentDirectory(), chosen, System.Console.WriteLine);
        System.Console.WriteLine(Help);
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // A double-quoted run becomes one word without its quotes, anything else splits on
            // whitespace: set General "Max Count" 5 gives set, General, Max Count, 5. A quote with
            // no closing partner stays inside its word.
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            // A blank line is skipped without echo or help.
            if (words.Length == 0)
            {
                continue;
            }

            System.Console.WriteLine("> " + line.Trim());
            if (words[0] == "quit")
            {
                // Returning leaves the using block, so the game is disposed; reaching the end of
                // input ends the loop the same way.
                return;
            }

            if (!Run(game, words))
            {
                System.Console.WriteLine("Not understood: " + line.Trim() + "\n" + Help);
            }
        }
    }

    /// <summary>Runs one command; false when it is unknown or malformed.</summary>
    private static bool Run(GameHost game, string[] words)
    {
        float number;
        int count;
        switch (words[0])
        {
            case "wait" when words.Length == 2 && Number(words[1], out number):
                game.Wait(number);
                return true;
            // Each '+'-separated part must name a KeyCode, in any letter case, or the command is
            // not understood; F4+LeftControl passes F4 as the main key and LeftControl as its only
            // modifier.
            case "key" when words.Length == 2 && words[1].Split('+').All(k => Enum.TryParse(k, true, out KeyCode _)):
                KeyCode[] keys = words[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                game.Key(keys[0], keys.Skip(1).ToArray());
                return true;
            case "pad" when words.Length == 1:
                game.Pad();
                return true;
            case "use" when words.Length == 1:
                game.Use();
                return true;
            case "look" when words.Length == 1:
                game.Look();
                return true;
            case "goto" when words.Length == 3 && Number(words[1], out number) && Number(words[2], out float z):
                game.Goto(number, z);
                return true;
            case "give" when words.Length == 3 && int.TryParse(words[2], out count):
                game.Give(words[1], count);
                return true;
            case "drop" when words.Length == 2:
                game.Drop(words[1]);
                return true;
            case "pickup" when words.Length == 1:
                game.Pickup();
                return true;
            case "inv" when words.Length == 1:
                game.ShowInventory();
                return true;
            case "buy" when words.Length == 2 && int.TryParse(words[1], out count):
                game.Buy(count);
                return true;
            case "close" when words.Length == 1:
                game.Close();
                return true;
            case "kill" when words.Length == 1:
                game.Kill();
                return true;
            case "craft" when words.Length == 2:
                game.Craft(words[1]);
                return true;
            case "set" when words.Length == 4:
                game.Set(words[1], words[2], words[3]);
                return true;
            case "player" when words.Length == 2:
                game.SwitchPlayer(words[1]);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Invariant culture makes 0.5 read the same under every system locale; NumberStyles.Float
    /// allows a sign and an exponent but no thousands separator, so 1,5 is rejected and the whole
    /// command is not understood.
    /// </summary>
    private static bool Number(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
