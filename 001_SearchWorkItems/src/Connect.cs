using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;

using Microsoft.VisualStudio.TeamFoundation.WorkItemTracking;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.TeamFoundation.Client;

namespace SearchWorkItems
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default
        {
            get { return Settings.defaultInstance; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowToolbarText
        {
            get
            {
                return ((bool)(this["ShowToolbarText"]));
            }
            set
            {
                this["ShowToolbarText"] = value;
            }
        }

        public Settings()
        {
        }

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.SettingsBase.Synchronized(new Settings())));
    }

    /// <summary>The object for implementing an Add-in.</summary>
    /// <seealso class='IDTExtensibility2' />
    public partial class Connect : IDTExtensibility2, IDTCommandTarget
    {
        private DTE2 _applicationObject;
        private AddIn _addInInstance;
        private Settings _settings;

        /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
        public Connect()
        {
        }

        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='Exec' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
            {
                if (commandName == "SearchWorkItems.Connect.SearchWorkItems" || commandName.StartsWith("SearchWorkItems.Connect.AboutSearchWorkItems"))
                    status = (vsCommandStatus)((int)vsCommandStatus.vsCommandStatusSupported | (int)vsCommandStatus.vsCommandStatusEnabled);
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
                if (commandName == "SearchWorkItems.Connect.SearchWorkItems")
                    RunSearchCommand(varIn as string);
                else if (commandName.StartsWith("SearchWorkItems.Connect.AboutSearchWorkItems"))
                    ShowAbout();
            }
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            _settings.Save();
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        private void ShowAbout()
        {
            Process.Start("iexplore.exe", Resources.AboutUrl);
        }

        private void RunSearchCommand(string input)
        {
            var cmd = (input ?? "").ToLowerInvariant().Trim();

            if (cmd == "--template") LoadSearchTemplate();
            else if (cmd == "--about") ShowAbout();
            else if (cmd == "") ShowAbout();
            else SearchWorkItems(input);
        }

        private void LoadSearchTemplate()
        {
            TeamFoundationServerExt tfs = GetTFSExt();

            if (tfs == null) return;

            XmlDocument doc = new XmlDocument();
            doc.Load(TemplateFilePath);
            doc.DocumentElement["TeamFoundationServer"].InnerText = tfs.ActiveProjectContext.DomainUri;
            doc.DocumentElement["TeamProject"].InnerText = tfs.ActiveProjectContext.ProjectName;
            doc.Save(TemplateFilePath);

            Process.Start(TemplateFilePath);
        }

        private TeamFoundationServerExt GetTFSExt()
        {
            TeamFoundationServerExt tfs = _applicationObject.GetObject("Microsoft.VisualStudio.TeamFoundation.TeamFoundationServerExt") as TeamFoundationServerExt;

            if (tfs.ActiveProjectContext.DomainUri == null)
            {
                MessageBox.Show("Please connect to a Team Project first.", "Search Work Items", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return null;
            }

            return tfs;
        }

        private void SearchWorkItems(string criteria)
        {
            TeamFoundationServerExt tfs = GetTFSExt();
            if (tfs == null)
                return;

            DocumentService svc = (DocumentService)_applicationObject.DTE.GetObject("Microsoft.VisualStudio.TeamFoundation.WorkItemTracking.DocumentService");
            TeamFoundationServer tfserver = new TeamFoundationServer(tfs.ActiveProjectContext.DomainUri);
            IWorkItemDocument wi = null;
            int witId;
            criteria = criteria.Replace("'", "''").Replace("\"", "").Trim();

            if (int.TryParse(criteria, out witId))
                wi = svc.GetWorkItem(tfserver, witId, this);

            if (wi != null)
            {
                svc.ShowWorkItem(wi);
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(TemplateFilePath);

                string wiql = doc.SelectSingleNode("/WorkItemQuery/Wiql").InnerText
                            .Replace("[search]", criteria);

                IQueryDocument query = svc.CreateQuery(tfserver, tfs.ActiveProjectContext.ProjectName, false, wiql, this);
                query.Name = "Search for " + criteria;
                IResultsDocument results = svc.GetResults(query, this);
                svc.ShowResults(results);
            }
        }

        private void AddCommand(CommandBar toolbar, CommandBar menu, string key, string name, string tooltip, vsCommandControlType ctype, int menupos, int toolbarpos, vsCommandStyle cmdstyle, int FaceID)
        {
            object[] contextGUIDS = new object[] { };
            Commands2 commands = (Commands2)_applicationObject.Commands;
            Command command = null;

            try
            {
                command = commands.Item(key, 0);
            }
            catch (ArgumentException)
            {
            }

            if (command == null)
            {

                command = commands.AddNamedCommand2(_addInInstance, key, name, tooltip, true, FaceID, ref contextGUIDS, (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled, (int)cmdstyle, ctype);

                if ((toolbar != null) && (toolbarpos > 0)) command.AddControl(toolbar, toolbarpos);
                if ((menu != null) && (menupos > 0)) command.AddControl(menu, menupos);
            }
        }

        private string TemplateFilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Resources.VSVersion + "\\Addins\\SearchWorkItems\\SearchTemplate.wiq"); }
        }
    }
}
