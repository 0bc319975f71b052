/*
 * Declares the value sets for device power, movement, entry-error, category and mode states, plus
 * camera moves and light modes; no member has an explicit number, so each takes its position
 * counting from zero.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECPowerState
    {
        /// <summary>
        /// This is the first member, so an unset power state reads as off.
        /// </summary>
        off,
        poweringOn,
        on,
        poweringOff,
    }

    public enum SOLNOTECMoveState
    {

        /// <summary>
        /// This is the zero value, so an unassigned move state reads as unknown rather than closed.
        /// </summary>
        unknown,
        closed,
        opening,
        opened,
        closing,
        stopped,
    }

    public enum SOLNOTECEntryError
    {

        /// <summary>
        /// Here none, not unknown, is the zero default.
        /// </summary>
        none,
        jammed,
        objectInPath,
        manuallyStopped,
        unknown,

    }

    public enum SOLNOTECCoverCat
    {
        unknown,
        shade,
        curtain,
        garagedoor,
        door,
        gate,
    }

    public enum SOLNOTECLightCat
    {
        unknown,
        switched,
        dimmable,
        dimmableTunable,
        colorHSV,
        colorHSVTunable,
    }

    public enum SOLNOTECSwitchCat
    {
        unknown,
        switched,
        outlet,
    }

    public enum SOLNOTECSnowMeltMode
    {
        unknown,
        off,
        idle,
        melting,
    }

    public enum SOLNOTECShowerMode
    {
        unknown,
        off,
        adjusting,
        almostReady,
        ready,
        paused,
    }

    public enum SOLNOTECCameraMove
    {
        left,
        right,
        up,
        down,
        upLeft,
        upRight,
        downLeft,
        downRight,
        zoomIn,
        zoomOut,
        focusCloser,
        focusFarther,
        brightnessUp,
        brightnessDown,
    }

    public enum SOLNOTECLightMode
    {
        hsv,
        cct,
    }
}
