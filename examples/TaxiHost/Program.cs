// Starts one plug-in as its loader does, then plays the game's part from a scenario read from standard input.
using System;
using TaxiHost;

// && binds tighter than ||: exactly one argument, and it must be melon or bepinex.
if (args.Length != 1 || args[0] != "melon" && args[0] != "bepinex")
{
    Console.WriteLine("usage: dotnet run --project examples/TaxiHost -- melon|bepinex < scenario");
    return 1;
}
var host = new Host(args[0]);
for (string line; (line = Console.ReadLine()) != null;)
{
    // As the engine does, an error is logged and the game goes on.
    try
    {
        string output = host.Run(line);
        if (output != null) Console.WriteLine(output);
    }
    catch (Exception e)
    {
        Console.WriteLine($"error in '{line}': {e.Message}");
    }
}
return 0;
