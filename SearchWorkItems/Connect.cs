using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.TeamFoundation.Client;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.VisualStudio.TeamFoundation.WorkItemTracking;
using Process = System.Diagnostics.Process;

namespace SearchWorkItems
{
    /// <summary>The object for implementing an Add-in.</summary>
    public partial class Connect : IDTExtensibility2, IDTCommandTarget
    {
        private const string WorkItemTrackingDocumentService =
            @"Microsoft.VisualStudio.TeamFoundation.WorkItemTracking.DocumentService";
        /// <summary>
        /// This token in the template's Wiql text is replaced by the user's escaped criteria. Every
        /// occurrence is replaced.
        /// </summary>
        private const string SearchToken = @"[search]";
        private const string WiqlXPath = "/WorkItemQuery/Wiql";
        private const string TeamFoundationServerExtService = "Microsoft.VisualStudio.TeamFoundation.TeamFoundationServerExt";
        private DTE2 _applicationObject;
        private AddIn _addInInstance;
        private Settings _settings;
        private readonly string _className;

        /// <summary>
        /// Implements the constructor for the Add-in object.
        /// </summary>
        public Connect()
        {
            // The full type name is the prefix for every command name, for example
            // "SearchWorkItems.Connect.SearchWorkItems".
            _className = this.GetType().FullName;
        }

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
        {
            _applicationObject = (DTE2)application;
            _addInInstance = (AddIn)addInInst;
            _settings = Settings.Default;

            // The commands and their controls are added when the host sets up the add-in's user
            // interface. AddCommand skips a command that exists already.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup)
            {
                CommandBars commandBars = (CommandBars)_applicationObject.CommandBars;
                CommandBar toolbar;
                try
                {
                    // A toolbar left by an earlier setup is used again.
                    toolbar = commandBars[Resources.ToolbarName];
                }
                catch (ArgumentException)
                {
                    toolbar = commandBars.Add(Resources.ToolbarName, MsoBarPosition.msoBarTop, Type.Missing, false);
                }
                CommandBar toolsMenu = commandBars["Tools"];

                // The combo box hands the typed text to Exec as varIn.
                AddCommand(toolbar, null, "SearchWorkItems", "Search Work Items", "Type a work item number or the text to search for",
                    vsCommandControlType.vsCommandControlTypeMRUCombo, 0, 1, vsCommandStyle.vsCommandStyleComboCaseSensitive, 0);
                AddCommand(toolbar, toolsMenu, "AboutSearchWorkItems", "About Search Work Items", "About Search Work Items",
                    vsCommandControlType.vsCommandControlTypeButton, 1, 2,
                    _settings.ShowToolbarText ? vsCommandStyle.vsCommandStylePictAndText : vsCommandStyle.vsCommandStylePict, 59);
            }
        }

        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='Exec' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            // Status is only reported when no text is requested. The about command is matched by
            // prefix, so any command name beginning with that text is also reported as enabled.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
                if (commandName == _className + ".SearchWorkItems" || commandName.StartsWith(_className + ".AboutSearchWorkItems"))
                    status = vsCommandStatus.vsCommandStatusSupported + (int) vsCommandStatus.vsCommandStatusEnabled;
        }

        /// <summary>
        /// The template file lives beside the add-in assembly, so moving the DLL without
        /// SearchTemplate.wiq breaks both searching and template editing.
        /// </summary>
        private string TemplateFilePath
        {
            get
            {
                // get the path to the currently-executing dll
                string dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // combine it with the template file name
                return Path.Combine(dllPath, "SearchTemplate.wiq");
            }
        }

        /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
        /// <param term='commandName'>The name of the command to execute.</param>
        /// <param term='executeOption'>Describes how the command should be run.</param>
        /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
        /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
        /// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
            {
                // The assignments inside the conditions set handled to true only for the branch
                // that runs. An unknown command name leaves it false so the host can route the
                // command elsewhere.
                if (handled = commandName == _className + ".SearchWorkItems")
                {
                    // execute the command
                    RunSearchCommand(varIn as string);
                }
                else if (handled = commandName.StartsWith(_className + ".AboutSearchWorkItems"))
                {
                    ShowAbout();
                }
            }
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
            // Settings are saved only when the add-in is unloaded. If the add-in was never
            // connected, _settings is still unassigned here.
            _settings.Save();
        }

        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref System.Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref System.Array custom)
        {
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref System.Array custom)
        {
        }

        private void ShowAbout()
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Resources.AboutUrl;
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        private void RunSearchCommand(string input)
        {
            // Input is lowered and trimmed only to detect the keywords. The original text, with
            // its case and spacing, is what gets passed on to the search.
            string cmd = (input ?? "").ToLowerInvariant().Trim();
            if (cmd == "--template")
            {
                LoadSearchTemplate();
            }
            else if (cmd == "--about")
            {
                ShowAbout();
            }
            else if (cmd == "")
            {
                // An empty or null argument shows the about page rather than running a search that
                // would match everything.
                ShowAbout();
            }
            else
            {
                this.SearchWorkItems(input);
            }
        }

        private void LoadSearchTemplate()
        {
            TeamFoundationServerExt tfsExt = this.GetTFSExt();
            if (tfsExt == null)
                return;

            XmlDocument templateDocument = new XmlDocument();
            templateDocument.Load(this.TemplateFilePath);
            // The template is rewritten with the active server and project before it is opened.
            // This way the query editor opens against the connected project, not whatever was
            // saved in the file before.
            templateDocument.DocumentElement["TeamFoundationServer"].InnerText = tfsExt.ActiveProjectContext.DomainUri;
            templateDocument.DocumentElement["TeamProject"].InnerText = tfsExt.ActiveProjectContext.ProjectName;
            // This overwrites the template file next to the add-in, so the process needs write
            // access to that folder.
            templateDocument.Save(this.TemplateFilePath);

            // Shell execution opens the .wiq file with its registered handler, which is normally
            // the query editor.
            Process.Start(TemplateFilePath);
        }

        private TeamFoundationServerExt GetTFSExt()
        {
            TeamFoundationServerExt tfsExt = _applicationObject.GetObject(TeamFoundationServerExtService) as TeamFoundationServerExt;
            // The context is treated as disconnected when either the server URI or the project URI
            // is missing. Callers must check for the null return and stop.
            if (tfsExt.ActiveProjectContext.DomainUri == null || tfsExt.ActiveProjectContext.ProjectUri == null)
            {
                MessageBox.Show(Resources.ErrorNotConnected, Resources.ToolbarName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return null;
            }
            return tfsExt;
        }

        private void SearchWorkItems(string criteria)
        {
            TeamFoundationServerExt tfsExt = this.GetTFSExt();
            if (tfsExt == null)
                return;

            DocumentService svc = _applicationObject.DTE.GetObject(WorkItemTrackingDocumentService) as DocumentService;
            TeamFoundationServer tfs = new TeamFoundationServer(tfsExt.ActiveProjectContext.DomainUri);

            int workItemId;
            // if we got a number, see if it is a valid ID
            bool success = Int32.TryParse(criteria, out workItemId);

            // escape single quotes
            criteria = criteria.Replace("'", "''");
            // strip out double quotes because VSTS doesn't appear to handle them correctly
            criteria = criteria.Replace("\"", "");
            // trim leading and trailing whitespace
            criteria = criteria.Trim();

            // Only a whole-number entry takes this branch and opens one work item; anything else,
            // such as "12a" or "12 34", falls through to the text search. The quote escaping above
            // has no effect on this path.
            if (success)
            {
                // the temporary document will be released in a finally block
                IWorkItemDocument item = null;
                // if we can find this work item, open the work item directly
                item = svc.GetWorkItem(tfs, workItemId, this);
                try
                {
                    svc.ShowWorkItem(item);
                }
                finally
                {
                    // clean up temporary document resources
                    item.Release(this);
                }
            }
            else
            {
                // if we didn't find it, do an "Any Field Contains" search for the user-supplied criteria

                // read the WIQ template from the disk
                XmlDocument templateDocument = new XmlDocument();
                // The template is read from disk on every search, so edits made through the
                // template option apply to the next search without restarting.
                templateDocument.Load(this.TemplateFilePath);

                // get the query text from the template and replace the search token with the user-supplied criteria
                string queryText = templateDocument.SelectSingleNode(WiqlXPath).InnerText.Replace(SearchToken, criteria);

                // create a temporary WIQL query
                IQueryDocument queryDoc = svc.CreateQuery(tfs, tfsExt.ActiveProjectContext.ProjectName, false, queryText, this);
                // The tab name uses the escaped criteria, so a search for O'Brien is titled with
                // O''Brien.
                queryDoc.Name = String.Format(Resources.QueryName, criteria);

                IResultsDocument results = null;
                try
                {
                    // execute the WIQL query to get the results
                    results = svc.GetResults(queryDoc, this);
                    // show the results in the UI
                    svc.ShowResults(results);
                }
                finally
                {
                    // clean up temporary document resources
                    queryDoc.Release(this);
                    // The query and its results were both created with this object as owner. Each
                    // must be released so the host can free the temporary documents; there are no
                    // results when fetching them failed.
                    if (results != null)
                        results.Release(this);
                }
            }
        }

        private void AddCommand(CommandBar toolbar, CommandBar menu, string key, string name, string tooltip, vsCommandControlType ctype, int menupos, int toolbarpos, vsCommandStyle cmdstyle, int FaceID)
        {
            // An empty context list is passed to AddNamedCommand2 by reference.
            object[] contexts = new object[] {};

            Commands2 comms = (Commands2)_applicationObject.Commands;
            Command command = null;

            // see if the command exists already (added in the wizard)
            try
            {
                // The host throws ArgumentException when no command has this name. That case is
                // treated the same as a missing command, so it gets created below.
                command = comms.Item(_className + "." + key, 0);
            }
            catch (ArgumentException) { }

            // didn't exist yet; add it
            if (command == null)
            {
                // add the menu command to the collection
                command = comms.AddNamedCommand2(_addInInstance, key, name, tooltip, true, FaceID, ref contexts, (int) (
                    vsCommandStatus.vsCommandStatusSupported +
                    (int) vsCommandStatus.vsCommandStatusEnabled), (int) cmdstyle, ctype);

                // adds the toolbar control
                if (toolbar != null && toolbarpos > 0)
                {
                    command.AddControl(toolbar, toolbarpos);
                }

                // adds the menu control
                if (menu != null && menupos > 0)
                {
                    command.AddControl(menu, menupos);
                }
            }
        }
    }
}
