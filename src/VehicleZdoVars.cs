namespace ValheimVehicles.Shared.Constants;
public static class VehicleZdoVars
{
    // ZDO key holding the ship id of a piece built on a ship; 0 or missing: not on a ship.
    public const string MBParentId = "MBParentId";
}
