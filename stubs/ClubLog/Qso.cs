namespace ClubLogStandIn;

/// <summary>
/// One QSO of the stand-in's qsos.csv; Band is the band in metres without its "m".
/// </summary>
public sealed record Qso(string Call, DateTimeOffset Utc, string Mhz, string Band, string Mode);
