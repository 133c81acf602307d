// Stand-in: starts the stand-ins for the outside servers on loopback (see StubHost and the README).
// Arguments: [url] [update folder]; the url defaults to http://127.0.0.1:5080.
using TelreRen.Stubs;

var app = StubHost.Create(args.ElementAtOrDefault(0) ?? "http://127.0.0.1:5080", args.ElementAtOrDefault(1));
app.Run();
