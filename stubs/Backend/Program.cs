// Stand-in for the GetMeNotified backend server; listens where --urls says.
GetMeNotified.Backend.BackendServer.Create(args).Run();
