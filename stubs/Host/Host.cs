// Stand-in for Visual Studio, the add-in's host, which is not rebuilt here. It plays the host's
// part and no more: it loads the add-in that a .AddIn file names and connects it as a first load
// does, then acts as the Command Window, a full command name and its argument a line of standard
// input, and prints what Visual Studio would show. Team Explorer's services are the stand-ins in
// stubs/TeamFoundation, connected to the Team Project given by --server URL --project NAME.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.VisualStudio.TeamFoundation.WorkItemTracking;

namespace StandIn
{
    public class Host
    {
        public readonly DocumentService Documents = new DocumentService();
        private readonly TeamFoundationServerExt _teamFoundation;
        private readonly CommandTable _commands = new CommandTable();
        private readonly Bars _bars = new Bars();

        public Host(string server, string project)
        {
            _teamFoundation = new TeamFoundationServerExt(server, project);
        }

        /// <summary>The add-in object that the last Load created.</summary>
        public object AddIn { get; private set; }

        public static void Main(string[] args)
        {
            string server = null, project = null, addInFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--server") server = args[++i];
                else if (args[i] == "--project") project = args[++i];
                else addInFile = args[i];
            }
            Host host = new Host(server, project);
            host.Load(addInFile);
            string line;
            while ((line = Console.ReadLine()) != null)
                host.Execute(line);
            host.Unload();
        }

        /// <summary>Creates the class that the .AddIn file names and connects it as the host's first load does.</summary>
        public void Load(string addInFile)
        {
            XmlDocument registration = new XmlDocument();
            registration.Load(addInFile);
            string assembly = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addInFile)), registration.GetElementsByTagName("Assembly")[0].InnerText);
            string progId = registration.GetElementsByTagName("FullClassName")[0].InnerText;
            AddIn = Assembly.LoadFrom(assembly).CreateInstance(progId);
            Array custom = new object[0];
            ((IDTExtensibility2)AddIn).OnConnection(Automation.Wrap<DTE2>(this), ext_ConnectMode.ext_cm_UISetup,
                Automation.Wrap<AddIn>(new AddInInstance { ProgID = progId }), ref custom);
        }

        /// <summary>Runs one Command Window line: the command's full name, then its argument.</summary>
        public void Execute(string line)
        {
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            object argument = space < 0 ? null : line.Substring(space + 1);
            object text = null, output = null;
            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            bool handled = false;
            IDTCommandTarget target = (IDTCommandTarget)AddIn;
            try
            {
                target.QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
                if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
                {
                    Console.WriteLine("command not enabled: {0}", name);
                    return;
                }
                target.Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref argument, ref output, ref handled);
                if (!handled)
                    Console.WriteLine("command not handled: {0}", name);
            }
            catch (Exception e)
            {
                Console.WriteLine("error from {0}: {1}", name, e.Message);
            }
        }

        /// <summary>Unloads the add-in as the host does when it closes.</summary>
        public void Unload()
        {
            Array custom = new object[0];
            ((IDTExtensibility2)AddIn).OnBeginShutdown(ref custom);
            ((IDTExtensibility2)AddIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        // DTE2: the members the add-in calls.
        public object GetObject(string name)
        {
            if (name == typeof(TeamFoundationServerExt).FullName) return _teamFoundation;
            if (name == typeof(DocumentService).FullName) return Documents;
            return null;
        }

        public DTE DTE
        {
            get { return Automation.Wrap<DTE>(this); }
        }

        public Commands Commands
        {
            get { return Automation.Wrap<Commands>(_commands); }
        }

        public object CommandBars
        {
            get { return Automation.Wrap<CommandBars>(_bars); }
        }
    }

    public class AddInInstance
    {
        public string ProgID { get; set; }
    }

    /// <summary>Commands2: the host's named commands.</summary>
    public class CommandTable
    {
        private readonly Dictionary<string, Command> _named = new Dictionary<string, Command>();

        public Command Item(object index, int id)
        {
            Command command;
            if (!_named.TryGetValue((string)index, out command))
                throw new ArgumentException("No command is named " + index);
            return command;
        }

        public Command AddNamedCommand2(AddIn addIn, string name, string buttonText, string tooltip, bool msoButton, object bitmap,
            ref object[] contexts, int status, int style, vsCommandControlType controlType)
        {
            NamedCommand command = new NamedCommand { Name = addIn.ProgID + "." + name };
            Console.WriteLine("command added: {0} ({1}, {2})", command.Name, controlType, (vsCommandStyle)style);
            return _named[command.Name] = Automation.Wrap<Command>(command);
        }
    }

    /// <summary>Command: places its controls on command bars.</summary>
    public class NamedCommand
    {
        public string Name { get; set; }

        public object AddControl(object owner, int position)
        {
            Console.WriteLine("control added: {0} on {1} at {2}", Name, ((CommandBar)owner).Name, position);
            return null;
        }
    }

    /// <summary>CommandBars: the host's menus and toolbars, by name.</summary>
    public class Bars
    {
        private readonly Dictionary<string, CommandBar> _named = new Dictionary<string, CommandBar>();

        public Bars()
        {
            _named["Tools"] = Automation.Wrap<CommandBar>(new Bar { Name = "Tools" });
        }

        public CommandBar get_Item(object index)
        {
            CommandBar bar;
            if (!_named.TryGetValue((string)index, out bar))
                throw new ArgumentException("No command bar is named " + index);
            return bar;
        }

        public CommandBar Add(object name, object position = null, object menuBar = null, object temporary = null)
        {
            Console.WriteLine("toolbar added: {0}", name);
            return _named[(string)name] = Automation.Wrap<CommandBar>(new Bar { Name = (string)name });
        }
    }

    public class Bar
    {
        public string Name { get; set; }
    }
}
