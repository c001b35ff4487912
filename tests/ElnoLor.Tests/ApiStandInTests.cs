/*
 * Runs the leave, rota and billing routes over HTTP with an owner's client and an employee's
 * client, and checks the status codes and JSON fields that the pages read. Each test starts by
 * signing up a fresh owner through the base class's helpers. OwnerAndEmployeeAsync then registers
 * employee "1024" and takes a client after each sign-up, so each client follows the account signed
 * in just before it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElnoLor.Tests;

/// <summary>The server stand-in's rules that the leave and rota pages rest on.</summary>
public class ApiStandInTests : Support.AppContext
{
    /// <summary>Clients of an owner and of their employee "1024".</summary>
    private async Task<(HttpClient Owner, HttpClient Employee)> OwnerAndEmployeeAsync()
    {
        // The returned business ID is what RegisterEmployeeAsync needs in order to place the
        // employee in this business.
        var businessId = await SignUpOwnerAsync();
        var owner = await ApiClientAsync();
        await Auth.RegisterEmployeeAsync(businessId, "1024", "Alex", "alex@example.com", "password1");
        return (owner, await ApiClientAsync());
    }

    [Fact]
    public async Task Leave_moves_from_pending_to_reviewed_and_only_approved_leave_can_be_revoked()
    {
        var (owner, employee) = await OwnerAndEmployeeAsync();

        // The end date is a day before the start date, so the server refuses the request with 400
        // and stores nothing.
        Assert.Equal(HttpStatusCode.BadRequest, (await employee.PostAsJsonAsync("pto", new { startDate = "2027-01-05", endDate = "2027-01-04" })).StatusCode);
        await employee.PostAsJsonAsync("pto", new { startDate = "2027-01-04", endDate = "2027-01-05", reason = "Trip" });
        var pending = await owner.GetFromJsonAsync<JsonElement>("pto/pending");
        // Index 0 is safe because the refused request was never stored, so this is the only
        // pending request for the business.
        var id = pending[0].GetProperty("id").GetString();
        Assert.Equal("Alex", pending[0].GetProperty("employeeName").GetString());

        // A pending request cannot be revoked; only an approved one can, so the server answers 400
        // here.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PutAsync($"pto/{id}/revoke", null)).StatusCode);
        await owner.PutAsJsonAsync($"pto/{id}/review", new { decision = "approved" });
        // Pending lists only requests whose status is still "pending", so approval empties it.
        Assert.Equal(0, (await owner.GetFromJsonAsync<JsonElement>("pto/pending")).GetArrayLength());
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PutAsync($"pto/{id}/revoke", null)).StatusCode);
        // A revoke turns approved leave into "declined", and the employee's own list shows that
        // status.
        Assert.Equal("declined", (await employee.GetFromJsonAsync<JsonElement>("pto/my"))[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_republished_week_replaces_the_last_and_an_employee_sees_only_their_rows_unless_viewing_all()
    {
        var (owner, employee) = await OwnerAndEmployeeAsync();
        // The field names match RotaRow in camel case, and the employee ID doubles as the staff
        // name, so rows can be told apart by ID alone.
        object Row(string id) => new { day = "Monday", employeeID = id, staffName = id, role = "General", startTime = "09:00", endTime = "17:00" };

        await owner.PostAsJsonAsync("rotas/publish", new { weekStart = "2027-01-04", rows = new[] { Row("1") } });
        // Publishing the same week start again overwrites that week's entry, so the first set of
        // rows is gone.
        await owner.PostAsJsonAsync("rotas/publish", new { weekStart = "2027-01-04", rows = new[] { Row("1024"), Row("2") } });

        Assert.Equal(1, (await employee.GetFromJsonAsync<JsonElement>("rotas/weeks")).GetArrayLength());
        var mine = (await employee.GetFromJsonAsync<JsonElement>("rotas/2027-01-04")).GetProperty("rows");
        // Without viewAll, an employee gets only rows whose employee ID equals their own local ID.
        // Of "1024" and "2", only "1024" is left.
        Assert.Equal("1024", mine.EnumerateArray().Single().GetProperty("employeeID").GetString());
        // Two rows, not three, shows that the second publish replaced the first one rather than
        // adding to it.
        Assert.Equal(2, (await employee.GetFromJsonAsync<JsonElement>("rotas/2027-01-04?viewAll=true")).GetProperty("rows").GetArrayLength());
        // No rota was published for this week, so the server answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await employee.GetAsync("rotas/2027-01-11")).StatusCode);
    }

    [Fact]
    public async Task Billing_answers_unpaid_until_a_test_marks_the_business_subscribed()
    {
        var businessId = await SignUpOwnerAsync();
        var owner = await ApiClientAsync();

        Assert.False((await owner.GetFromJsonAsync<JsonElement>("stripe/subscription")).GetProperty("active").GetBoolean());
        Assert.Equal(HttpStatusCode.PaymentRequired, (await owner.PostAsJsonAsync("stripe/checkout", new { tier = "Monthly" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync("stripe/portal")).StatusCode);

        // No route can set this flag, so the test writes it straight into the server's in-memory
        // business.
        Api.Store.Businesses[Guid.Parse(businessId)].SubscriptionActive = true;
        // The portal address is built from the request's own scheme and host, so only its path is
        // fixed.
        Assert.EndsWith("/billing-portal", (await owner.GetFromJsonAsync<JsonElement>("stripe/portal")).GetProperty("url").GetString());
    }
}
