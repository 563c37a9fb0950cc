/*
 * Stand-in for the vendor's licence server, which cannot be had here. It answers the routes the
 * licensing library and the desktop call, in their wire shape, and ALWAYS refuses with a reason:
 * it issues no licence, grant or token. Start it with --urls (e.g. --urls http://127.0.0.1:5071/);
 * callers reach it through RENVIVO_LICENCE_URL.
 * Each group of routes lives in its own file and is mapped below with one line.
 */
var app = WebApplication.CreateBuilder(args).Build();

app.MapLicenceRoutes();
app.MapShopRoutes();

app.Run();
