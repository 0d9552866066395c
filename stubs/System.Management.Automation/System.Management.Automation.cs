// Stand-in for System.Management.Automation, the Windows PowerShell hosting API, which can't be had here:
// only the members that src/Program.cs calls. A snap-in is a PowerShell module found through PSModulePath,
// and a pipeline runs in one PowerShell 7 process (pwsh, found on PATH) through Pipeline.ps1 beside this assembly.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace System.Management.Automation
{
    public class PSObject
    {
        internal PSObject(IDictionary<string, object> properties)
        {
            Properties = properties.Select(pair => new PSPropertyInfo(pair.Key, pair.Value)).ToList();
        }

        public List<PSPropertyInfo> Properties { get; }
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class PSSnapInException : Exception
    {
        public PSSnapInException(string message) : base(message) { }
    }

    public class RunspaceConfiguration
    {
        internal readonly List<string> SnapIns = new List<string>();

        public static RunspaceConfiguration Create() => new RunspaceConfiguration();

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            // In this stub the warning is always null, and the check only looks for a folder of
            // that name under a PSModulePath entry, unlike PowerShell, which looks for a
            // registered snap-in.
            warning = null;
            string[] folders = (Environment.GetEnvironmentVariable("PSModulePath") ?? "").Split(Path.PathSeparator);
            if (!folders.Any(folder => folder != "" && Directory.Exists(Path.Combine(folder, name))))
                throw new PSSnapInException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
            SnapIns.Add(name);
        }

        public void RemovePSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            SnapIns.Remove(name);
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration configuration) => new Runspace(configuration);
    }

    public class Runspace : IDisposable
    {
        readonly RunspaceConfiguration configuration;

        internal Runspace(RunspaceConfiguration configuration) { this.configuration = configuration; }

        /// <summary>
        /// Open, Close and Dispose do nothing in this stub, unlike PowerShell, where Open readies
        /// the runspace and Close or Dispose releases it.
        /// </summary>
        public void Open() { }
        public void Close() { }
        public void Dispose() { }
        public Pipeline CreatePipeline() => new Pipeline(configuration);
    }

    public class Command
    {
        internal readonly string Text;
        internal readonly bool IsScript;

        internal Command(string text, bool isScript)
        {
            Text = text;
            IsScript = isScript;
        }

        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
    }

    public class CommandCollection : Collection<Command>
    {
        public void Add(string command) => Add(new Command(command, false));
        public void AddScript(string script) => Add(new Command(script, true));
    }

    public class PipelineReader<T>
    {
        readonly Collection<T> items;

        internal PipelineReader(IList<T> items) { this.items = new Collection<T>(items); }

        public int Count => items.Count;
        public Collection<T> ReadToEnd() => items;
    }

    public class Pipeline : IDisposable
    {
        readonly RunspaceConfiguration configuration;

        internal Pipeline(RunspaceConfiguration configuration) { this.configuration = configuration; }

        public CommandCollection Commands { get; } = new CommandCollection();
        public PipelineReader<object> Error { get; private set; }

        // Sends the snap-ins and the commands to Pipeline.ps1 as JSON, and takes its reply from the last line it prints.
        public Collection<PSObject> Invoke()
        {
            var serializer = new JavaScriptSerializer();
            string script = Path.Combine(Path.GetDirectoryName(typeof(Pipeline).Assembly.Location), "Pipeline.ps1");
            var start = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -File \"" + script + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            string reply;
            using (Process process = Process.Start(start))
            {
                byte[] request = Encoding.UTF8.GetBytes(serializer.Serialize(new
                {
                    SnapIns = configuration.SnapIns,
                    Commands = Commands.Select(command => new { command.Text, command.IsScript, command.Parameters })
                }));
                process.StandardInput.BaseStream.Write(request, 0, request.Length);
                process.StandardInput.Close();
                reply = process.StandardOutput.ReadToEnd().TrimEnd().Split('\n').Last();
                process.WaitForExit();
            }
            var result = (Dictionary<string, object>)serializer.DeserializeObject(reply);
            Error = new PipelineReader<object>((object[])result["Errors"]);
            if (result["Failure"] != null)
                throw new Exception((string)result["Failure"]);
            return new Collection<PSObject>(((object[])result["Output"])
                .Select(output => new PSObject((IDictionary<string, object>)output)).ToList());
        }

        /// <summary>
        /// Stop does nothing in this stub, unlike PowerShell, where it halts a running pipeline.
        /// </summary>
        public void Stop() { }
        public void Dispose() { }
    }
}
