// Stands in for Club Log's web site, which can't be reached here: serves on loopback the pages and
// live feed the module reads, computed from the data folder named first on the command line.
// Usage: dotnet run --project stubs/ClubLog -- DATA_FOLDER --urls http://127.0.0.1:5080
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ClubLog DATA_FOLDER [--urls http://127.0.0.1:PORT]");
    return 1;
}
ClubLogStandIn.ClubLogSite.Build(args[0], args[1..]).Run();
return 0;
