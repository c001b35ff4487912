namespace ElnoLor.Scheduling;

/// <summary>
/// The effective start time for a staff member plus a flag that records
/// whether that time differs from their original <c>StartTime</c>.
/// </summary>
/// <param name="StartTime">The effective start time used for rota
/// assignment — equal to the staff member's <c>StartTime</c> when
/// <paramref name="WasAdjusted"/> is <see langword="false"/>, or adjusted
/// by one or more of the business rules when it is <see langword="true"/>.</param>
/// <param name="WasAdjusted"><see langword="true"/> when the effective
/// <paramref name="StartTime"/> differs from the staff member's original
/// <c>StartTime</c> because of a business rule; otherwise <see langword="false"/>.</param>
public readonly record struct StartTimeResolution(TimeOnly StartTime, bool WasAdjusted);
