using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using EnvDTE;
using Document = Microsoft.VisualStudio.TeamFoundation.WorkItemTracking.Document;
using StandIn;
using Xunit;

namespace SearchWorkItems.Tests
{
    /// <summary>Each job of the add-in, loaded by the host stand-in from the built SearchWorkItems.AddIn.</summary>
    public class ConnectTests : IDisposable
    {
        private const string Server = "http://localhost:8080/tfs";
        /// <summary>
        /// The .AddIn file and SearchTemplate.wiq are looked up beside the assembly that holds
        /// Host.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(typeof(Host).Assembly.Location);
        private static readonly string AddInFile = Path.Combine(Folder, "SearchWorkItems.AddIn");
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _shown = new StringWriter();
        private readonly Host _host;

        public ConnectTests()
        {
            // This must come before Connected, or the load lines the first test checks would go to
            // the real console.
            Console.SetOut(_shown);
            _host = Connected("Demo");
        }

        public void Dispose()
        {
            Console.SetOut(_console);
        }

        private static Host Connected(string project)
        {
            Host host = new Host(Server, project);
            host.Load(AddInFile);
            return host;
        }

        /// <summary>
        /// Unlike Host.Execute, this skips QueryStatus and catches nothing, so Assert.Throws sees
        /// the add-in's exceptions; it returns whether the add-in handled the command.
        /// </summary>
        private static bool Exec(Host host, string command, object argument)
        {
            object output = null;
            bool handled = false;
            ((IDTCommandTarget)host.AddIn).Exec("SearchWorkItems.Connect." + command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref argument, ref output, ref handled);
            return handled;
        }

        private vsCommandStatus Status(string command, vsCommandStatusTextWanted wanted)
        {
            // Starts as Invisible so that a QueryStatus call that leaves the status alone reads
            // back as Invisible.
            vsCommandStatus status = vsCommandStatus.vsCommandStatusInvisible;
            object text = null;
            ((IDTCommandTarget)_host.AddIn).QueryStatus(command, wanted, ref status, ref text);
            return status;
        }

        [Fact]
        public void LoadAddsTheToolbarAndBothCommandsWithTheirControlsOnce()
        {
            string loaded = _shown.ToString();
            Assert.Equal(new[]
            {
                "toolbar added: Search Work Items",
                "command added: SearchWorkItems.Connect.SearchWorkItems (vsCommandControlTypeMRUCombo, vsCommandStyleComboCaseSensitive)",
                "control added: SearchWorkItems.Connect.SearchWorkItems on Search Work Items at 1",
                "command added: SearchWorkItems.Connect.AboutSearchWorkItems (vsCommandControlTypeButton, vsCommandStylePictAndText)",
                "control added: SearchWorkItems.Connect.AboutSearchWorkItems on Search Work Items at 2",
                "control added: SearchWorkItems.Connect.AboutSearchWorkItems on Tools at 1",
            }, loaded.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));

            // The second Load uses the same host, whose command table and bars already hold the
            // toolbar and commands; identical output means nothing was printed, so nothing was
            // added a second time.
            _host.Load(AddInFile);
            Assert.Equal(loaded, _shown.ToString());
        }

        [Fact]
        public void QueryStatusEnablesTheAddInsCommandsAndLeavesOthersAlone()
        {
            vsCommandStatus enabled = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            Assert.Equal(enabled, Status("SearchWorkItems.Connect.SearchWorkItems", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone));
            Assert.Equal(enabled, Status("SearchWorkItems.Connect.AboutSearchWorkItems", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone));
            Assert.Equal(vsCommandStatus.vsCommandStatusInvisible, Status("File.OpenFile", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone));
            // Asking for name text instead of none leaves the status untouched.
            Assert.Equal(vsCommandStatus.vsCommandStatusInvisible, Status("SearchWorkItems.Connect.SearchWorkItems", vsCommandStatusTextWanted.vsCommandStatusTextWantedName));
        }

        [Fact]
        public void ANumberOpensThatWorkItem()
        {
            Assert.True(Exec(_host, "SearchWorkItems", "42"));
            Assert.Contains("work item 42 opened from " + Server, _shown.ToString());
        }

        [Fact]
        public void TextRunsTheTemplateQueryInTheConnectedProject()
        {
            Assert.True(Exec(_host, "SearchWorkItems", "login page"));
            // The results document is handed out after its query document, so it is the last one
            // in the list.
            Document results = _host.Documents.Documents.Last();
            Assert.Equal("Search for login page", results.Name);
            Assert.Equal("Demo", results.Project);
            Assert.Contains("[System.Title] CONTAINS 'login page'", results.Wiql);
            Assert.Contains("results \"Search for login page\" of project Demo on " + Server, _shown.ToString());
        }

        [Fact]
        public void SearchTextIsEscapedKeepsItsCaseAndReplacesEveryToken()
        {
            // Expected name: surrounding spaces trimmed, double quotes dropped, the single quote
            // doubled for WIQL.
            Exec(_host, "SearchWorkItems", "  O'Brien \"Quoted\" ");
            Document results = _host.Documents.Documents.Last();
            Assert.Equal("Search for O''Brien Quoted", results.Name);
            Assert.DoesNotContain("[search]", results.Wiql);
            // Splitting on the escaped text and subtracting one counts its occurrences; for
            // example "a X b X" splits into three parts, so X occurs twice, which means both
            // search tokens in the template were replaced.
            Assert.Equal(2, results.Wiql.Split(new[] { "'O''Brien Quoted'" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void SearchesReleaseEveryDocumentTheyGot()
        {
            Exec(_host, "SearchWorkItems", "7");
            Exec(_host, "SearchWorkItems", "login page");
            // A template whose query the server refuses still releases the query it created.
            string template = Path.Combine(Folder, "SearchTemplate.wiq");
            string saved = File.ReadAllText(template);
            // The query no longer starts with SELECT, so GetResults throws
            // InvalidOperationException before it hands out a results document.
            File.WriteAllText(template, saved.Replace("<Wiql>SELECT", "<Wiql>SELEC"));
            try
            {
                Assert.Throws<InvalidOperationException>(() => Exec(_host, "SearchWorkItems", "login page"));
            }
            finally
            {
                // Restored even on failure, because other tests read the same template file.
                File.WriteAllText(template, saved);
            }
            // Four documents: one work item for 7, a query and its results for the first search,
            // and only the query for the refused search.
            Assert.Equal(4, _host.Documents.Documents.Count);
            Assert.All(_host.Documents.Documents, document => Assert.Equal(1, document.Releases));
        }

        [Fact]
        public void TemplateWritesTheConnectedServerAndProjectIntoTheTemplate()
        {
            // A fresh project name means the assertion below can pass only if this run wrote the
            // template.
            string project = "Project " + Guid.NewGuid();
            // Under Mono the shell cannot open the template, the step after it is written.
            Assert.Throws<Win32Exception>(() => Exec(Connected(project), "SearchWorkItems", " --Template "));
            XmlDocument template = new XmlDocument();
            template.Load(Path.Combine(Folder, "SearchTemplate.wiq"));
            Assert.Equal(Server, template.DocumentElement["TeamFoundationServer"].InnerText);
            Assert.Equal(project, template.DocumentElement["TeamProject"].InnerText);
            Assert.Contains("[search]", template.DocumentElement["Wiql"].InnerText);
        }

        [Fact]
        public void AboutAnEmptyOrMissingArgumentAndTheAboutCommandOpenTheAboutPage()
        {
            // Under Mono the shell cannot open the page: the exception shows it was asked to.
            foreach (object argument in new object[] { " --ABOUT ", "", null })
                Assert.Throws<Win32Exception>(() => Exec(_host, "SearchWorkItems", argument));
            Assert.Throws<Win32Exception>(() => Exec(_host, "AboutSearchWorkItems", null));
            Assert.Empty(_host.Documents.Documents);
            // A command name the add-in does not own comes back unhandled.
            Assert.False(Exec(_host, "Unknown", "42"));
        }
    }
}
