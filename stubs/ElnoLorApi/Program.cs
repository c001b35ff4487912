// Stand-in for the app's back-end server: an in-memory minimal API on loopback.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.Run();

public partial class Program;
