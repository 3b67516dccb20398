/// <summary>
/// The Firebase project this build talks to. The live options are compared against it
/// ordinally, as GuildManager and FirebaseChartManager pin the same id.
/// </summary>
public static class FirebaseEnvironment
{
    public static string ProjectId { get { return "your-firebase-project-id"; } }
}
