// Stand-in for Team Explorer's TeamFoundationServer, which no package registry serves. It keeps
// the address of the server it stands for and talks to no server.
namespace Microsoft.TeamFoundation.Client
{
    public class TeamFoundationServer
    {
        public TeamFoundationServer(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }
}
