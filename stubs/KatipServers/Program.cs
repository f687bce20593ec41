// Stand-in for the company portal's APIs and İSG-KATİP's API; see StubServer.cs.
KatipServers.StubServer.Build(args).Run();
