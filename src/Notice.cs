namespace ShipMaintenance;

/// <summary>
/// What a service request comes to, sent as one byte; each value is the index of its tip in
/// MaintenanceRuntime.Show.
/// </summary>
internal enum Notice : byte
{
    Finished, NeedOil, NeedFuse, NeedApparatus, LandFirst, Full, Busy, TooFar, Charged, Invalid, PriceChanged
}
