/*
 * Immutable records for guide skills, skill lines and delayed macro steps.
 */
namespace AionMeter;

public record EndgameSkill(string Name, string Level, string Kind = "Active", string Note = "");
public record EndgameLine(string Name, string[] Skills);
public record EndgameMacro(string Line, int? DelayMs);
