namespace FsCALBEREL_Modules.CNO_lib
{
    /// <summary>
    /// Dialled number formats; the trailing comments note which leg each format is valid for, and
    /// UNKNOWN comes last.
    /// </summary>
    enum EnumNumberType
    {
        E164 = 0,           // ok, callee
        CANONICAL,          // ok, callee
        INTERNATIONAL,      // ok, callee and caller
        NATIONAL,           // ok, callee, caller
        REGINONAL,          // ok, caller
        EXTENSION,          // ok, callee and caller
        UNKNOWN
    }

    /// <summary>
    /// Call direction as seen from the switch.
    /// </summary>
    enum EnumDirection
    {
        OUTBOUND = 0,
        INBOUND,
        UNKNOWN
    }

    /// <summary>
    /// Which leg a number belongs to.
    /// </summary>
    enum EnumNumberRole
    {
        CALLER = 0,     // a-Leg
        CALLEE,         // b-Leg
        UNKNOWN
    }

    /// <summary>
    /// Whether a number is internal or external.
    /// </summary>
    enum EnumLocationType
    {
        INTERNAL = 0,
        EXTERNAL,
        UNKNOWN
    }
}
