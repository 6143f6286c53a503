// Stand-in for the Unity engine (UnityEngine.Networking): the game only imports the namespace; a request keeps its URL and sends nothing.
using System;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public void Dispose()
        {
        }
    }
}
