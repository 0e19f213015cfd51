// Stand-in servers for PeldeNor on this machine (not the real services): see StubHost.
RemoteDesk.Stubs.StubHost.Create(args).Run();
