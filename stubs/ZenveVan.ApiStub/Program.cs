// Stand-in for the product's API server (see README): starts the in-memory stub.
ZenveVan.ApiStub.StubServer.Create(args).Run();
