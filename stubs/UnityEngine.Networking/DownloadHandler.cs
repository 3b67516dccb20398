// Stand-in for UnityEngine.Networking.DownloadHandler (Unity engine), written from the game's calls: the body of a finished request.
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] body;

        public byte[] data => body;

        public string text => body == null ? null : Encoding.UTF8.GetString(body);
    }
}
