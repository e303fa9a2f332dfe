// The start: dotnet run --project example [GAME_FOLDER], then commands on standard input.
new Example.GameHost(args.Length > 0 ? args[0] : ".").Run(System.Console.In);
