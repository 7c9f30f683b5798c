/*
 * Enums for a clock's display unit, a field's draw mode and its read state.
 */
namespace AlreDex.Desktop.Vision;

public enum ClockDisplayUnit
{
    Unknown,
    WholeSeconds,
    Tenths
}

public enum FieldDrawMode
{
    None,
    AutomaticRegion,
    OneDigit,
    Symbol
}

public enum FieldReadState
{
    Unknown,
    Stable,
    Changing,
    Uncertain
}
