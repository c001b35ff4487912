using ElnoLor.Scheduling;

namespace ElnoLor.Tests;

public class RotaStartTimeResolverTests
{
    private static readonly TimeOnly Opening = new(8, 0);

    [Fact]
    public void Member_start_is_pulled_forward_to_the_required_by_time()
    {
        var result = RotaStartTimeResolver.Resolve(new TimeOnly(10, 0), Opening, null, new TimeOnly(9, 0));

        Assert.Equal(new StartTimeResolution(new TimeOnly(9, 0), true), result);
    }

    [Theory]
    // Required-by rule only moves a start earlier.
    [InlineData("08:30", null, "09:00", "08:30", false)]
    // Capacity-strain rule moves an early start later.
    [InlineData("07:00", "09:00", null, "09:00", true)]
    // ...but not when an earlier required-by time applies, even though the first rule did not fire.
    [InlineData("07:00", "09:00", "08:00", "07:00", false)]
    // Once the first rule fires, the second cannot.
    [InlineData("10:00", "09:30", "09:00", "09:00", true)]
    // With no own start, the opening time is the baseline.
    [InlineData(null, "09:00", null, "09:00", true)]
    [InlineData(null, null, null, "08:00", false)]
    // A start equal to the needed time is left alone.
    [InlineData("09:00", "09:00", null, "09:00", false)]
    public void The_two_rules_and_how_they_meet(string? own, string? need, string? requiredBy, string expected, bool adjusted)
    {
        static TimeOnly? Parse(string? s) => s is null ? null : TimeOnly.Parse(s);

        var result = RotaStartTimeResolver.Resolve(Parse(own), Opening, Parse(need), Parse(requiredBy));

        Assert.Equal(TimeOnly.Parse(expected), result.StartTime);
        Assert.Equal(adjusted, result.WasAdjusted);
    }
}
