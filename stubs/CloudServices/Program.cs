// Stand-in for the two outside servers the service asks, which cannot be had here: the
// MalwareBazaar hash lookup and an AI chat endpoint. It is not part of the service.
// Start: dotnet run --project stubs/CloudServices -- --urls http://127.0.0.1:5088 --hashes <list file>

CloudServices.CloudStub.Create(args).Run();
