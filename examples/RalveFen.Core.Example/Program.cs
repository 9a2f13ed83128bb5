// Calls three RalveFen.Core jobs on its own input and prints what they computed:
//   dotnet run --project examples/RalveFen.Core.Example -- [batch.json] [ship name] [amount buy sell stock demand]
// Without arguments it reads the batch.json beside it, the ship "Sabre Raven EX" and 100 SCU
// bought at 10 and sold at 15 with a stock of 60 and unknown demand ("-" means unknown).
using System.Globalization;
using RalveFen.Core.Catalog;
using RalveFen.Core.GameRecording;
using RalveFen.Core.Trade;

var batchPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "batch.json");
var shipName = args.Length > 1 ? args[1] : "Sabre Raven EX";
string[] trade = args.Length > 2 ? args[2..] : ["100", "10", "15", "60", "-"];
if (trade.Length != 5)
{
    Console.Error.WriteLine("Podaj: ilość cena_zakupu cena_sprzedaży zapas popyt (\"-\" gdy nieznane).");
    return 2;
}

decimal? Number(string value) => value == "-" ? null : decimal.Parse(value, CultureInfo.InvariantCulture);

// 1. Trade calculation: the requested amount and the amount stock and demand allow.
var input = new TradeCalculationInput(Number(trade[0]) ?? 0, Number(trade[1]), Number(trade[2]),
    Number(trade[3]), Number(trade[4]), 0m, TradeExtraCostUnit.PerTrade);
if (input.Calculate() is not { } calculation)
    Console.WriteLine("Handel: niepoprawne dane wejściowe");
else
{
    foreach (var (label, line) in new[] { ("żądane", calculation.Requested), ("wykonalne", calculation.Feasible) })
        Console.WriteLine($"Handel ({label}): {line.Amount} SCU, zakup {Show(line.Purchase)}, sprzedaż {Show(line.Revenue)}, zysk {Show(line.Net)}");
    Console.WriteLine($"Handel warunkowy: {(calculation.IsConditional ? "tak" : "nie")}");
}

// 2. Catalog path of a ship name.
Console.WriteLine($"Statek \"{shipName}\": {CatalogPaths.CanonicalName(shipName)}");

// 3. The site's intake reading a batch of event envelopes.
var results = GameEventBatchReader.Read(File.ReadAllBytes(batchPath), 1_048_576, 1_000);
Console.WriteLine($"Partia {Path.GetFileName(batchPath)}: {results.Length} zdarzeń");
foreach (var result in results)
    Console.WriteLine($"  {result.EventId ?? "(brak id)"}: {result.Status}" +
        (result.Event is { } e ? $" {e.Payload.GetType().Name} o {e.ObservedAt:u}, sesja {e.SessionId}" : ""));
return 0;

static string Show(decimal? value) => value is { } v ? CatalogText.Number(v) + " aUEC" : "nieznany";
