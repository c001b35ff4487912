namespace StaffCost.Models;

/// <summary>The staff cost of one day of the week; Monday is 0.</summary>
public record TotalStaffCostPerDay(int DayOfWeek, decimal TotalCost);

public record TotalStaffCostPerWeek(decimal TotalCost);

public record TotalStaffCostPerMonth(int Month, decimal TotalCost);

public record TotalStaffCostPerYear(decimal TotalCost);

public record StaffCostWithName(string EmployeeID, decimal TotalCost, string EmployeeName);
