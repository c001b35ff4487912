using ElnoLor.App;
using ElnoLor.Services;

// The host plays the part of the MAUI BlazorWebView: it serves the components with interactive
// server rendering.
var builder = WebApplication.CreateBuilder(args);
// dotnet run starts in Production, where the referenced projects' static assets are otherwise not served.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddElnoLor(builder.Configuration);

// A device always has a Documents folder; the exports fall back to it when no picker is shown.
Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(ElnoLor.Components.Routes).Assembly);
app.Run();
