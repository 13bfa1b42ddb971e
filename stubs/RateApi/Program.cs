// Stand-in for the exchange-rate API, which can't be had on this machine: an HTTP server on 127.0.0.1 at the
// port and path that the service's configuracion.xml names (first argument), answering
// GET RutaAPI?IdEmpresa=..&codigo=..&version=.. with the newest rate of the rates file (second argument) as
// {Id, Fecha, Valor}. The file, a JSON array of such rates, is read on each request: 404 when it has none,
// 400 when IdEmpresa or codigo is empty.
using System.Text.Json.Nodes;
using System.Xml;

var config = new XmlDocument();
config.Load(args[0]);
XmlNode api = config.SelectSingleNode("Configuracion/URLAPI");
string ratesFile = args[1];

WebApplication app = WebApplication.Create();
app.MapGet("/" + api["RutaAPI"].InnerText, (HttpRequest request) =>
{
    if (string.IsNullOrEmpty(request.Query["IdEmpresa"]) || string.IsNullOrEmpty(request.Query["codigo"]))
        return Results.BadRequest();
    JsonNode newest = File.Exists(ratesFile)
        ? JsonNode.Parse(File.ReadAllText(ratesFile)).AsArray().MaxBy(rate => (DateTime)rate["Fecha"])
        : null;
    return newest == null ? Results.NotFound() : Results.Text(newest.ToJsonString(), "application/json");
});
app.Run($"http://127.0.0.1:{api["Puerto"].InnerText}");
