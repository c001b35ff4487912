// Stand-in for the app's back-end server: an in-memory minimal API with its sign-in and billing
// parts. Billing answers unpaid: no subscription is active unless a test's own call marks one.
using ElnoLorApi;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<Store>();
var app = builder.Build();
var store = app.Services.GetRequiredService<Store>();
string[] managers = ["owner", "manager"], employees = ["employee"], members = [];

IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

// Runs the action for a caller whose token is valid and whose role is allowed.
IResult Call(HttpRequest request, string[] roles, Func<User, IResult> action)
{
    lock (store)
    {
        var user = store.Authenticate(request.Headers.Authorization);
        if (user is null)
            return Results.Unauthorized();
        return roles.Length > 0 && !roles.Contains(user.Role) ? Results.StatusCode(403) : action(user);
    }
}

bool Blank(params string?[] values) => values.Any(string.IsNullOrWhiteSpace);

app.MapPost("auth/register-business", (RegisterBusinessRequest body) =>
{
    lock (store)
    {
        if (Blank(body.BusinessName, body.Email, body.Password))
            return Message(400, "Business name, email and password are required.");
        if (store.FindByEmail(body.Email) is not null)
            return Message(400, "That email is already registered.");
        var business = new Business { Name = body.BusinessName.Trim(), CreatedAt = store.Now };
        store.Businesses[business.Id] = business;
        var owner = new User { BusinessId = business.Id, Email = body.Email.Trim(), PasswordHash = Store.Hash(body.Password), Role = "owner", DisplayName = body.BusinessName.Trim() };
        store.Users[owner.Id] = owner;
        return Results.Ok(store.IssueTokens(owner));
    }
});

app.MapPost("auth/register-employee", (RegisterEmployeeRequest body) =>
{
    lock (store)
    {
        if (Blank(body.EmployeeLocalId, body.DisplayName, body.Email, body.Password))
            return Message(400, "Employee ID, name, email and password are required.");
        if (!store.Businesses.ContainsKey(body.BusinessId))
            return Message(404, "No business has that ID.");
        if (store.FindByEmail(body.Email) is not null)
            return Message(400, "That email is already registered.");
        var employee = new User { BusinessId = body.BusinessId, Email = body.Email.Trim(), PasswordHash = Store.Hash(body.Password), Role = "employee", DisplayName = body.DisplayName.Trim(), EmployeeLocalId = body.EmployeeLocalId.Trim() };
        store.Users[employee.Id] = employee;
        return Results.Ok(store.IssueTokens(employee));
    }
});

app.MapPost("auth/login", (LoginRequest body) =>
{
    lock (store)
    {
        var user = store.FindByEmail(body.Email ?? "");
        return user is not null && user.PasswordHash == Store.Hash(body.Password ?? "")
            ? Results.Ok(store.IssueTokens(user))
            : Message(401, "Wrong email or password.");
    }
});

app.MapPost("auth/refresh", (RefreshRequest body) =>
{
    lock (store)
    {
        if (body.RefreshToken is null || !store.RefreshTokens.Remove(body.RefreshToken, out var userId) || !store.Users.TryGetValue(userId, out var user))
            return Message(401, "The session has ended; sign in again.");
        return Results.Ok(store.IssueTokens(user));
    }
});

app.MapGet("auth/me", (HttpRequest request) => Call(request, members, user =>
{
    var business = store.Businesses[user.BusinessId];
    return Results.Ok(new { email = user.Email, displayName = user.DisplayName, businessName = business.Name, businessId = business.Id, role = user.Role, employeeLocalId = user.EmployeeLocalId, businessCreatedAt = business.CreatedAt });
}));

app.MapGet("business/employees", (HttpRequest request) => Call(request, managers, user =>
    Results.Ok(store.Users.Values
        .Where(u => u.BusinessId == user.BusinessId && u.Role == "employee")
        .Select(u => new { userId = u.Id, displayName = u.DisplayName, email = u.Email, employeeLocalId = u.EmployeeLocalId }))));

app.MapDelete("business/employees/{userId:guid}", (HttpRequest request, Guid userId) => Call(request, managers, user =>
{
    if (!store.Users.TryGetValue(userId, out var employee) || employee.BusinessId != user.BusinessId || employee.Role != "employee")
        return Message(404, "No such employee account.");
    store.RemoveUser(userId);
    return Results.NoContent();
}));

app.MapDelete("business", (HttpRequest request) => Call(request, ["owner"], user =>
{
    foreach (var member in store.Users.Values.Where(u => u.BusinessId == user.BusinessId).ToList())
        store.RemoveUser(member.Id);
    foreach (var pto in store.PtoRequests.Values.Where(p => p.BusinessId == user.BusinessId).ToList())
        store.PtoRequests.Remove(pto.Id);
    store.Rotas.Remove(user.BusinessId);
    store.Businesses.Remove(user.BusinessId);
    return Results.NoContent();
}));

app.MapPost("pto", (HttpRequest request, PtoBody body) => Call(request, employees, user =>
{
    if (!DateOnly.TryParseExact(body.StartDate, "yyyy-MM-dd", out var start) || !DateOnly.TryParseExact(body.EndDate, "yyyy-MM-dd", out var end))
        return Message(400, "Dates must be yyyy-MM-dd.");
    if (end < start)
        return Message(400, "The end date is before the start date.");
    var pto = new PtoRequest { BusinessId = user.BusinessId, EmployeeLocalId = user.EmployeeLocalId ?? "", EmployeeName = user.DisplayName, StartDate = body.StartDate!, EndDate = body.EndDate!, Reason = body.Reason, RequestedAt = store.Now };
    store.PtoRequests[pto.Id] = pto;
    return Results.Ok(new { id = pto.Id });
}));

IEnumerable<PtoRequest> BusinessPto(User user) =>
    store.PtoRequests.Values.Where(p => p.BusinessId == user.BusinessId).OrderBy(p => p.RequestedAt);

app.MapGet("pto/my", (HttpRequest request) => Call(request, employees, user =>
    Results.Ok(BusinessPto(user).Where(p => p.EmployeeLocalId == user.EmployeeLocalId)
        .Select(p => new { id = p.Id, startDate = p.StartDate, endDate = p.EndDate, reason = p.Reason, status = p.Status, requestedAt = p.RequestedAt }))));

app.MapGet("pto/pending", (HttpRequest request) => Call(request, managers, user =>
    Results.Ok(BusinessPto(user).Where(p => p.Status == "pending")
        .Select(p => new { id = p.Id, employeeLocalId = p.EmployeeLocalId, employeeName = p.EmployeeName, startDate = p.StartDate, endDate = p.EndDate, reason = p.Reason, requestedAt = p.RequestedAt }))));

app.MapGet("pto/all", (HttpRequest request) => Call(request, managers, user =>
    Results.Ok(BusinessPto(user)
        .Select(p => new { id = p.Id, employeeLocalId = p.EmployeeLocalId, employeeName = p.EmployeeName, startDate = p.StartDate, endDate = p.EndDate, reason = p.Reason, status = p.Status, requestedAt = p.RequestedAt }))));

app.MapPut("pto/{id:guid}/review", (HttpRequest request, Guid id, ReviewBody body) => Call(request, managers, user =>
{
    if (!store.PtoRequests.TryGetValue(id, out var pto) || pto.BusinessId != user.BusinessId)
        return Message(404, "No such request.");
    if (body.Decision is not ("approved" or "declined"))
        return Message(400, "The decision must be approved or declined.");
    pto.Status = body.Decision;
    return Results.NoContent();
}));

app.MapPut("pto/{id:guid}/revoke", (HttpRequest request, Guid id) => Call(request, managers, user =>
{
    if (!store.PtoRequests.TryGetValue(id, out var pto) || pto.BusinessId != user.BusinessId)
        return Message(404, "No such request.");
    if (pto.Status != "approved")
        return Message(400, "Only an approved request can be revoked.");
    pto.Status = "declined";
    return Results.NoContent();
}));

app.MapPost("rotas/publish", (HttpRequest request, PublishBody body) => Call(request, managers, user =>
{
    if (!DateOnly.TryParseExact(body.WeekStart, "yyyy-MM-dd", out _))
        return Message(400, "The week start must be yyyy-MM-dd.");
    var rota = new PublishedRota(store.Now, body.Rows ?? []);
    if (!store.Rotas.TryGetValue(user.BusinessId, out var weeks))
        store.Rotas[user.BusinessId] = weeks = new();
    weeks[body.WeekStart!] = rota;
    return Results.Ok(new { publishedAt = rota.PublishedAt });
}));

app.MapGet("rotas/weeks", (HttpRequest request) => Call(request, members, user =>
    Results.Ok(store.Rotas.GetValueOrDefault(user.BusinessId)?.OrderBy(w => w.Key).Select(w => new { weekStart = w.Key, publishedAt = w.Value.PublishedAt }).ToList() ?? [])));

app.MapGet("rotas/{weekStart}", (HttpRequest request, string weekStart, bool? viewAll) => Call(request, members, user =>
{
    if (store.Rotas.GetValueOrDefault(user.BusinessId)?.GetValueOrDefault(weekStart) is not { } rota)
        return Message(404, "No rota is published for that week.");
    var rows = user.Role == "employee" && viewAll != true
        ? rota.Rows.Where(r => r.EmployeeID == user.EmployeeLocalId).ToList()
        : rota.Rows;
    return Results.Ok(new { publishedAt = rota.PublishedAt, rows });
}));

app.MapGet("stripe/subscription", (HttpRequest request) => Call(request, managers, user =>
    Results.Ok(new { active = store.Businesses[user.BusinessId].SubscriptionActive })));

app.MapPost("stripe/checkout", (HttpRequest request, CheckoutBody body) => Call(request, managers, _ =>
    Message(402, "This is a billing stand-in: no payment can be taken.")));

app.MapGet("stripe/portal", (HttpRequest request) => Call(request, managers, user =>
    store.Businesses[user.BusinessId].SubscriptionActive
        ? Results.Ok(new { url = $"{request.Scheme}://{request.Host}/billing-portal" })
        : Message(404, "There is no active subscription.")));

app.MapGet("billing-portal", () => Results.Content("<!DOCTYPE html><title>Billing portal</title><p>Billing portal stand-in: nothing can be changed here.</p>", "text/html"));

app.Run();

record RegisterBusinessRequest(string BusinessName, string Email, string Password);
record RegisterEmployeeRequest(Guid BusinessId, string EmployeeLocalId, string DisplayName, string Email, string Password);
record LoginRequest(string? Email, string? Password);
record RefreshRequest(string? RefreshToken);
record PtoBody(string? StartDate, string? EndDate, string? Reason);
record ReviewBody(string? Decision);
record PublishBody(string? WeekStart, List<RotaRow>? Rows);
record CheckoutBody(string? Tier);

public partial class Program;
