// Stand-in for Unity Gaming Services core: UnityServices, InitializationOptions and SetEnvironmentName (Unity.Services.Core, .Environments), written from the game's calls.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public class InitializationOptions
    {
        internal string EnvironmentName { get; set; }
    }

    /// <summary>No service is reached here: initialisation just succeeds.</summary>
    public static class UnityServices
    {
        public static Task InitializeAsync(InitializationOptions options = null) => Task.CompletedTask;
    }
}

namespace Unity.Services.Core.Environments
{
    public static class EnvironmentsOptionsExtensions
    {
        public static InitializationOptions SetEnvironmentName(this InitializationOptions self, string environmentName)
        {
            self.EnvironmentName = environmentName;
            return self;
        }
    }
}
