// Stand-in for Team Explorer's TeamFoundationServerExt, which no package registry serves: the
// Team Project that the host is connected to, or none when server and project are null.
namespace Microsoft.VisualStudio.TeamFoundation
{
    public class TeamFoundationServerExt
    {
        public TeamFoundationServerExt(string server, string project)
        {
            ActiveProjectContext = new ProjectContext();
            if (server != null && project != null)
            {
                ActiveProjectContext.DomainUri = server;
                ActiveProjectContext.ProjectName = project;
                ActiveProjectContext.ProjectUri = server + "/" + project;
            }
        }

        public ProjectContext ActiveProjectContext { get; private set; }
    }

    public class ProjectContext
    {
        public string DomainUri { get; set; }
        public string ProjectName { get; set; }
        public string ProjectUri { get; set; }
    }
}
