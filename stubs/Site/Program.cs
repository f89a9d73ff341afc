/*
 * The host's start (stand-in): seeds the host stand-in from the data file, signs callers in by bearer
 * token, registers the add-on and serves its tools. Start with --urls http://127.0.0.1:5080.
 */
using System.Reflection;
using System.Text.Json;
using Dalnonix.Commerce.Opal.Tools;
using Dalnonix.Opal.Tools;
using Dalnonix.Stubs.Site;
using Dalnonix.Stubs.Site.Graph;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Authentication;

var builder = WebApplication.CreateBuilder(args);
var seedPath = Path.Combine(AppContext.BaseDirectory, builder.Configuration["SeedFile"] ?? "seed.json");
using var seed = JsonDocument.Parse(File.ReadAllText(seedPath));

builder.Services.AddCommerceHostStandIn(seed.RootElement);
builder.Services.AddAuthentication(TokenSignInHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, TokenSignInHandler>(TokenSignInHandler.SchemeName, null);
builder.Services.AddServiceConfigurations(Assembly.Load("Dalnonix.Commerce.Opal.Core"), Assembly.Load("Dalnonix.Commerce.Opal.Tools"));
builder.Services.AddOpalToolService();
builder.Services.AddDalnonixCommerceOpalTools();

var app = builder.Build();
app.UseAuthentication();
app.MapOpalTools();
app.MapGraphStandIn();
app.Run();

public partial class Program;
