/// <summary>
/// Enumerates the kinds of occulting body; Unknown is zero, so a default value means unclassified.
/// </summary>
public enum EclipseOccultorKind
{
    Unknown = 0,
    AirlessSolid,
    AtmosphericSolid,
    GasGiant,
    Star
}
