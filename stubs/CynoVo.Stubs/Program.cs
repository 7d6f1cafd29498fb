// Stand-in for the outside servers CynoVo talks to, which can't be reached from here. It answers
// on 127.0.0.1 what the program's clients ask, in the shapes they read. Run it beside the program:
//   dotnet run --project stubs/CynoVo.Stubs -- --urls http://127.0.0.1:5080
// and point the program's address settings at that address. The tests start it in-process.
using CynoVo.Stubs;

StubServer.Build(args).Run();
