// Stand-in for the game's update server: dotnet run --project stubs/UpdateServer -- SITE PREFIX
await (await UpdateServer.UpdateSite.StartAsync(args[0], args[1])).WaitForShutdownAsync();
