// Stand-ins of the outside services CORE calls (Garrobex One, MixFiscal, RemoteEngine), served on one loopback port.
// Each service lives in its own file; this host only wires them. Not part of CORE.
using Stubs;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
app.MapMixFiscalStub();
app.MapOneStub();
app.MapRemoteEngineStub();

app.Run();
