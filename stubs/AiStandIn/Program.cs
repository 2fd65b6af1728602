// Starts the AI stand-ins from a shell: "serve" runs the local AI HTTP stand-in server, "configure" plays the
// Providers manager and points the current user's AI provider vault at that server.
using ImageSystem.AIProvider.Services;
using ImageSystem.StandIns;

if (args.Length > 0 && args[0] == "configure")
{
    // configure <endpoint> [provider] [key name] [key] [model ids...]
    var models = args.Length > 5 ? args.Skip(5) : AiStandInServer.DefaultModels;
    ProvidersManagerStandIn.Configure(new AiProviderVaultService(), args.ElementAtOrDefault(2) ?? "OpenAI", args[1],
        args.ElementAtOrDefault(3) ?? "Local stand-in", args.ElementAtOrDefault(4) ?? "stand-in-key", models);
    Console.WriteLine($"The provider vault now points at {args[1]}.");
    return;
}

// serve [port] [model ids...]
using var server = new AiStandInServer(args.Length > 1 ? int.Parse(args[1]) : 5100, args.Length > 2 ? args.Skip(2) : null);
Console.WriteLine($"AI stand-in listening on {server.BaseUrl} (OpenAI: {server.BaseUrl}/v1, Gemini: {server.BaseUrl}/v1beta/openai). Press Enter to stop.");
if (Console.ReadLine() is null) Thread.Sleep(Timeout.Infinite);
