/*
 * Holds the fixed English text for the progression guide and related screens as public string
 * constants that other code reads by name. The constants carry no logic. A few end or begin with a
 * space, so a value can be joined straight onto them when text is built.
 */
namespace AionMeter;
public static class GuideUi{
 public const string Done="Done";public const string StepsDone="steps done";public const string Of="of";public const string Show="Show";public const string More="more";public const string UnknownDate="Date not provided";
 public const string Details="Details";public const string Info="Sources disagree";public const string Excluded="Does not count";public const string CheckGains="Check your gains";public const string Points="points";
 public const string Name="Name";public const string Value="Value";public const string Sources="Sources";public const string Top10="Top 10% starts near";
 public const string Under1000="Median CP · profile item level under 1,000";public const string Over2000="Median CP · profile item level 2,000+";
 public const string CpPerPoint="Approximate CP per item level point";public const string Where="Where you are";public const string Next="Next milestone";public const string All="All milestones";
 public const string Cp="Improve combat power";public const string Daevanion="Daevanion";public const string GearSources="Gear score sources";public const string Unknown="Not received";
 /// <summary>
 /// LastVerified ends with a space so a date can be appended directly. Stale is only wording;
 /// nothing here checks the dataset's age.
 /// </summary>
 public const string Missing="Guide data missing or invalid. Restore data/progression.json.";public const string LastVerified="Dataset last verified: ";public const string Stale="Game data changes quickly after patches. This dataset is more than 30 days old.";
 public const string Manual="Capture has not provided these values yet. You can enter them manually; later captured values take priority.";
 public const string Save="Save missing values";public const string Level="Level";public const string Gs="Gear score";public const string Power="Combat power";
 /// <summary>
 /// Target ends with a space and Away has none, so a caller can write Target, a number and then a
 /// separating space before Away.
 /// </summary>
 public const string Target="Next target: ";public const string Away="points away";public const string NoSteps="No steps documented for this milestone.";public const string NoGs="Enter a gear score to select your current and next milestone.";
 /// <summary>
 /// After and Disagree end with a space for the text that follows them. Commercial starts with a
 /// space and is parenthesised, so it can be appended as a suffix to a source name.
 /// </summary>
 public const string Last="You reached the highest documented milestone.";public const string After="After reaching ";public const string Disagree="Sources disagree: ";public const string Commercial=" (commercial site)";
 public const string Bench="Community-sampled, not official";public const string Median="Class median CP: ";public const string Unlocked="unlocked";public const string Locked="not unlocked";public const string UnknownLevel="level unknown";
 public const string Gaps="Not documented";
 public const string Priority="Priority order · ";

}
