using Xunit;

namespace Crow.Tests
{
    public class UserDataTests
    {
        [Fact]
        public void Probe()
        {
            Game.StartToTitle();
            System.Console.Error.WriteLine("DATA " + UnityEngine.Application.persistentDataPath);
        }
    }
}
