/*
 * Reads a request from a text file beside the executable, runs one Exchange management operation
 * through an in-process PowerShell runspace, and reports the outcome in a second text file in the
 * same folder. RunScript parses the odd-numbered input lines into static fields, builds a runspace
 * configuration holding an Exchange snap-in chosen by the version line, and dispatches on the
 * first line to one handler. Each handler opens its own runspace and pipeline from that shared
 * configuration. On success a handler overwrites the output file with "Success" and any result
 * lines. Any exception that reaches Main makes it overwrite the same file with only the exception
 * message. The static fields must be filled by RunScript before any handler runs, because several
 * handlers read them directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Text;
using System.Windows.Forms;
using System.Collections;

namespace BridaLio
{
    /// <summary>
    /// Holds all state in static fields and runs once per process: one input file in, one output
    /// file out, one operation in between.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Appended to the executable's directory to form the result path, so the leading backslash
        /// supplies the separator. Every writer opens it with FileMode.Create, which means the last
        /// write in a run is the only content the caller sees.
        /// </summary>
        static string FILE_OUT = "\\SysazoCreateMBOut.txt";
        /// <summary>
        /// Appended to the executable's directory to form the request path read by RunScript; the
        /// file must already exist, because it is opened with FileMode.Open.
        /// </summary>
        static string FILE_IN = "\\SysazoCreateMBIn.txt";
        static String domainController = "";
        static String userEmail = "";
        static String txtDatabase = "";
        static String txtAlias = "";
        static String txtExchangeVersion = "";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
           
         

            // Turns every failure, whether reading, snap-in loading or cmdlet errors, into a
            // message in the output file, so the caller only has to read that one file.
            try
            {
                RunScript();
            }
            catch(Exception ex)
            {
                // The error path rebuilds the output path on its own, so it still works when the
                // failure happened before any handler built one.
                string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                strOutFile = strOutFile + FILE_OUT;

                try
                {
                    // FileMode.Create truncates, so a partly written success file from a handler
                    // is replaced by the bare message. A file whose first line is not "Success"
                    // therefore signals failure.
                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.Write(ex.Message);
                    writer.Close();
                }
                catch(Exception)
                {
                    
                }
            }
                    
        }

        /// <summary>
        /// Parses the request, loads the snap-in, runs the one handler named by the request, then
        /// unloads the snap-in. Exceptions from parsing, snap-in loading and handlers propagate to
        /// Main; only the unload step swallows its own.
        /// </summary>
        private static void RunScript()
        {
            // Builds the input path from the executable's directory, not from the current working
            // directory, so the file must sit next to the program.
            string strInFile = Path.GetDirectoryName(Application.ExecutablePath);

            strInFile = strInFile + FILE_IN;

            string strScriptType        = "";
            string strLine              = "";


            // Opening fails when the input file is missing, and that failure ends the run through
            // Main's handler.
            try
            {
                FileStream inFn     = new FileStream(strInFile, FileMode.Open, FileAccess.Read);
                int nLineCount      = 0;
                StreamReader reader = new StreamReader(inFn);
                while ((strLine = reader.ReadLine()) != null)
                {
                    nLineCount++;

                    // A line the file does not reach leaves its field at the empty string, so a
                    // 3-line file sets only the type and alias.
                    switch (nLineCount)
                    {
                        // The operation name later compared case-sensitively against the dispatch
                        // strings.
                        case 1:
                            strScriptType = strLine;
                            break;
                        case 3:
                            txtAlias = strLine;
                            break;
                        case 5:
                            domainController = strLine;                            
                            break;
                        case 7:
                            userEmail += strLine;
                            break;
                        case 9:
                            txtDatabase += strLine;
                            break;
                        case 11:
                            txtExchangeVersion = strLine;
                            break;
                    }
                    
                    
                }
                // Closing the reader also closes the underlying FileStream before any PowerShell
                // work begins.
                reader.Close();

            }
            catch(Exception ex)
            {
                // Rethrows with only the message, so Main records the reason for the read failure
                // without its original exception type or stack.
                throw new Exception(ex.Message);
            }

                    // One configuration is shared by every runspace the handlers create, so the
                    // snap-in added here is available in each of them, including the extra
                    // runspace MoveMailbox opens first.
                    System.Management.Automation.Runspaces.RunspaceConfiguration config = System.Management.Automation.Runspaces.RunspaceConfiguration.Create();
                    System.Management.Automation.Runspaces.PSSnapInException warning;

                    // "14" loads the E2010 management snap-in; every other value loads the Admin
                    // snap-in. The same test must be repeated at removal so the same snap-in is
                    // removed.
                    if (txtExchangeVersion == "14")
                    {
                        config.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
                        // A non-null PSSnapInException is thrown here, so the run stops before any
                        // handler and Main writes its message.
                        if (warning != null)
                        {
                            throw warning;
                        }
                    }
                    else
                    {
                        config.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
                        if (warning != null)
                        {
                            throw warning;
                        }
                    }

                    // Exact, case-sensitive comparisons. An unrecognised or empty type matches
                    // none of them, no handler runs, and the output file is not touched by this
                    // run.
                    if (strScriptType == "GET_FULL")
                    {
                       GetFullPermission(txtAlias, config, warning);
                    }
                    else if (strScriptType == "SCRIPT")
                    {
                        // Hands the alias line to SetScript, which runs it as PowerShell text
                        // rather than as a mailbox name.
                        SetScript(txtAlias, config, warning);
                    }
                    else if(strScriptType == "GET_SENDAS")
                    {
                        GetSendAsPermission(txtAlias, config, warning);
                    }
                    else if (strScriptType == "GET_CALENDAR")
                    {
                        GetCalendarSetting(txtAlias, config, warning);
                    }
                    else if (strScriptType == "GET_FEATURES")
                    {
                        GetMailboxFeatures(txtAlias, config, warning);
                    }
                    else if (strScriptType == "GET_OWAPOLICY")
                    {
                        GetOWAPolicy(txtAlias, config, warning);
                    }
                    else if (strScriptType == "GET_ACTIVESYNC_POLICY")
                    {
                        GetActiveSyncPolicy(txtAlias, config, warning);
                    }
                    else if (strScriptType == "CREATE_MAILBOX")
                    {
                        // CreateMailbox and the following remove and move handlers take the alias
                        // argument but build their commands from the static userEmail, txtDatabase
                        // and domainController fields.
                        CreateMailbox(txtAlias, config, warning);
                    }
                    else if (strScriptType == "REMOVE_MAILBOX")
                    {
                        RemoveMailbox(txtAlias, config, warning);
                    }
                    else if (strScriptType == "MOVE_MAILBOX")
                    {
                        MoveMailbox(txtAlias, config, warning);
                    }

                    // Runs after whichever handler ran, or none. Failures while removing the
                    // snap-in are ignored, so they can never overwrite a result already written.
                    try
                    {
                        if (txtExchangeVersion == "14")
                        {
                            config.RemovePSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
                        }
                        else
                        {
                            config.RemovePSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
                        }
                    }
                    catch (Exception)
                    {

                    }
        }

        /// <summary>
        /// Moves the mailbox named by userEmail to txtDatabase. With version "14" it clears any
        /// existing move request and then queues a new one against the given domain controller.
        /// Otherwise it runs Move-Mailbox with confirmation off.
        /// </summary>
        private static void MoveMailbox(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            if (txtExchangeVersion == "14")
            {
                // Runs in its own runspace before the new request is made, and its errors are not
                // inspected. For a mailbox with no pending request, this step produces nothing
                // that stops the move.
                RemoveMoveRequest(strIdentity, config, warning);

                using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
                {
                    runspace.Open();
                    using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                    {
                        // Parameters are added to Commands[0], the only command in the pipeline;
                        // the parameter values go to the cmdlet as they are, not as script text.
                        pipeline.Commands.Add("New-MoveRequest");
                        pipeline.Commands[0].Parameters.Add("Identity", userEmail);
                        pipeline.Commands[0].Parameters.Add("TargetDatabase", txtDatabase);
                        pipeline.Commands[0].Parameters.Add("DomainController", domainController);

                        pipeline.Invoke();
                        // Non-terminating cmdlet errors do not throw from Invoke; they only land
                        // in pipeline.Error, so this check is what turns them into a failure.
                        if (pipeline.Error != null && pipeline.Error.Count > 0)
                        {
                            // Joins a fixed prefix with every queued error, one per line, and
                            // throws. Because this happens before the output file is opened, no
                            // "Success" is written, and Main records this text instead.
                            StringBuilder builder3 = new StringBuilder();
                            builder3.Append("Error calling Enable-Mailbox.");
                            foreach (object items in pipeline.Error.ReadToEnd())
                            {
                                builder3.AppendFormat("{0}\n", items.ToString());
                            }
                            throw new Exception(builder3.ToString());
                        }

                        // Reached only when Invoke returned and no errors were queued, so
                        // "Success" here means the command completed without reported errors.
                        string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                        strOutFile = strOutFile + FILE_OUT;

                        FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                        StreamWriter writer = new StreamWriter(outFn);
                        writer.WriteLine("Success");
                        writer.Close();

                        // Runs after Invoke has already returned, just before the using block
                        // disposes the pipeline.
                        pipeline.Stop();
                    }
                    runspace.Close();
                }
            }
            else
            {
                // The non-"14" branch uses no domain controller and does not clear move requests
                // first.
                using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
                {
                    runspace.Open();
                    using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                    {
                        pipeline.Commands.Add("Move-Mailbox");
                        pipeline.Commands[0].Parameters.Add("Identity", userEmail);
                        pipeline.Commands[0].Parameters.Add("TargetDatabase", txtDatabase);
                        // Passing false for Confirm keeps the cmdlet from stopping to ask for
                        // confirmation, which nobody could answer in this hosted runspace.
                        pipeline.Commands[0].Parameters.Add("Confirm", false);
                        pipeline.Invoke();
                        if (pipeline.Error != null && pipeline.Error.Count > 0)
                        {
                            StringBuilder builder3 = new StringBuilder();
                            builder3.Append("Error calling Enable-Mailbox.");
                            foreach (object items in pipeline.Error.ReadToEnd())
                            {
                                builder3.AppendFormat("{0}\n", items.ToString());
                            }
                            throw new Exception(builder3.ToString());
                        }

                        string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                        strOutFile = strOutFile + FILE_OUT;

                        FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                        StreamWriter writer = new StreamWriter(outFn);
                        writer.WriteLine("Success");
                        writer.Close();

                        pipeline.Stop();
                    }
                    runspace.Close();
                }
            }
        }

        /// <summary>
        /// Removes the mailbox named by userEmail with Permanent set and confirmation off, pinned
        /// to the requested domain controller, then writes "Success" alone.
        /// </summary>
        private static void RemoveMailbox(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {
                    pipeline.Commands.Add("Remove-Mailbox");
                    pipeline.Commands[0].Parameters.Add("Identity", userEmail);
                    // Permanent true, together with Confirm false, means the removal runs without
                    // any prompt.
                    pipeline.Commands[0].Parameters.Add("Permanent", true);
                    pipeline.Commands[0].Parameters.Add("Confirm", false);
                    pipeline.Commands[0].Parameters.Add("DomainController", domainController);

                    pipeline.Invoke();
                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling Enable-Mailbox.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }

                    string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                    strOutFile = strOutFile + FILE_OUT;

                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.WriteLine("Success");
                    writer.Close();

                    pipeline.Stop();
                }
                runspace.Close();
            }
        }

        private static void CreateMailbox(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {
                    // Enable-Mailbox works on an existing account, which is why this handler needs
                    // an identity, a database and an alias from the input file but no password or
                    // name.
                    pipeline.Commands.Add("Enable-Mailbox");
                    pipeline.Commands[0].Parameters.Add("Identity", userEmail);
                    pipeline.Commands[0].Parameters.Add("Database", txtDatabase);
                    pipeline.Commands[0].Parameters.Add("Alias", txtAlias);
                    pipeline.Commands[0].Parameters.Add("DomainController", domainController);

                    pipeline.Invoke();
                    // Invoke exceptions are not caught in this handler; they pass straight to Main
                    // with their own message.
                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling script.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }

                    string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                    strOutFile = strOutFile + FILE_OUT;

                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.WriteLine("Success");
                    writer.Close();

                    pipeline.Stop();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// Lists all ActiveSync mailbox policies. The output file gets "Success" and then exactly
        /// four lines per policy: name, AllowNonProvisionableDevices, DevicePasswordEnabled,
        /// IsDefaultPolicy. The strIdentity argument takes no part in the command.
        /// </summary>
        private static void GetActiveSyncPolicy(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {

                    // Added as script text with no parameters, so every policy the cmdlet returns
                    // is listed.
                    pipeline.Commands.AddScript("Get-ActiveSyncMailboxPolicy");
                    Collection<PSObject> collObjects = new Collection<PSObject>();

                    // Wrapping only replaces the exception with one carrying the same message
                    // before it reaches Main.
                    try
                    {
                        collObjects = pipeline.Invoke();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    // Checked before the output file is opened, so a run with queued errors leaves
                    // only the thrown message.
                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling Mailbox Features.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }

                    string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                    strOutFile = strOutFile + FILE_OUT;

                    // From here the writer stays open across the whole result loop and is closed
                    // once at the end.
                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.WriteLine("Success");

                    // Declared outside the loop, so these hold across policies. If a property is
                    // null on one policy, that policy's block repeats the value from the previous
                    // policy, or an empty line for the first.
                    string strAllowNonProvisionableDevices = "";
                    string strDevicePasswordEnabled = "";
                    string strDefaultPolicy = "";
                    string strName = "";
                    // Example: two policies returned give 1 + 2 × 4 = 9 lines. Zero policies give
                    // just the "Success" line.
                    foreach (PSObject outputResults in collObjects)
                    {
                        foreach (PSPropertyInfo prop in outputResults.Properties)
                        {
                            String propName = prop.Name;
                            Object val = prop.Value;

                            // Lowercasing the property name makes the comparisons below
                            // case-insensitive toward whatever casing the cmdlet's objects use.
                            propName = propName.ToLower();
                            if(val != null)
                            {
                                if (propName == "name")
                                {
                                    strName = val.ToString();
                                }
                                if (propName == "allownonprovisionabledevices")
                                {
                                    strAllowNonProvisionableDevices = val.ToString();
                                }
                                if (propName == "devicepasswordenabled")
                                {
                                    strDevicePasswordEnabled = val.ToString();
                                }
                                if (propName == "isdefaultpolicy")
                                {
                                    strDefaultPolicy = val.ToString();
                                }
                                
                            }
                        }

                        // Written after all properties are scanned, so this order holds whatever
                        // order the properties come in.
                        writer.WriteLine(strName);
                        writer.WriteLine(strAllowNonProvisionableDevices);
                        writer.WriteLine(strDevicePasswordEnabled);
                        writer.WriteLine(strDefaultPolicy);
                    }
                    writer.Close();

                    pipeline.Stop();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// Writes "Success" and then the Name of every OWA mailbox policy, one per line. Policies
        /// whose Name is null are skipped, so the line count can be lower than the policy count.
        /// </summary>
        private static void GetOWAPolicy(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {

                    // Runs with no parameters, so all policies are returned and the alias argument
                    // takes no part.
                    pipeline.Commands.AddScript("Get-OwaMailboxPolicy");
                    Collection<PSObject> collObjects = new Collection<PSObject>();

                    try
                    {
                        collObjects = pipeline.Invoke();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling Mailbox Features.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }


                    string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                    strOutFile = strOutFile + FILE_OUT;

                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.WriteLine("Success");

                    // Only the name property is written, so each object contributes at most one
                    // line.
                    foreach (PSObject outputResults in collObjects)
                    {
                        foreach (PSPropertyInfo prop in outputResults.Properties)
                        {
                            String propName = prop.Name;
                            Object val = prop.Value;

                            propName = propName.ToLower();
                            if (val != null)
                            {
                                if (propName == "name")
                                {
                                    writer.WriteLine(val.ToString());
                                }
                                
                            }
                        }
                    }
                    writer.Close();

                    pipeline.Stop();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// Reports client-access settings for the mailbox named by the alias line. Each non-null
        /// property it recognises becomes one "Label:value" line after "Success".
        /// </summary>
        private static void GetMailboxFeatures(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {

                    pipeline.Commands.Add("Get-CasMailbox");
                    // If the identity matches more than one mailbox, the lines of each result
                    // follow one another with no separator.
                    pipeline.Commands[0].Parameters.Add("Identity", strIdentity);
                    Collection<PSObject> collObjects = new Collection<PSObject>();

                    try
                    {
                        collObjects = pipeline.Invoke();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling Mailbox Features.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }


                    string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                    strOutFile = strOutFile + FILE_OUT;

                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.WriteLine("Success");

                    // Lines follow the order in which the object exposes its properties, not the
                    // order of the tests below. A null value produces no line, so callers must
                    // parse by label rather than by position.
                    foreach(PSObject outputResults in collObjects)
                    {
                        foreach(PSPropertyInfo prop in outputResults.Properties)
                        {
                            String propName = prop.Name;
                            Object val = prop.Value;

                            // The labels written differ in casing from these lowercased keys, e.g.
                            // a property named "IMAPUseProtocolDefaults" matches
                            // "imapuseprotocoldefaults" and is written with the label
                            // "IMAPUseProtocolDefaults:".
                            propName = propName.ToLower();
                            if(val != null)
                            {
                                // The tests are independent ifs, not else-ifs, but since each key
                                // is distinct, one property writes at most one line.
                                if (propName == "activesyncenabled")
                                {
                                    writer.WriteLine("ActiveSyncEnabled:" + val.ToString());
                                }
                                if (propName == "activesyncmailboxpolicy")
                                {
                                    writer.WriteLine("ActiveSyncMailboxPolicy:" + val.ToString());
                                }
                                if (propName == "owaenabled")
                                {
                                    writer.WriteLine("OWAEnabled:" + val.ToString());
                                }
                                if (propName == "owamailboxpolicy")
                                {
                                    writer.WriteLine("OWAMailboxPolicy:" + val.ToString());
                                }
                                if (propName == "imapenabled")
                                {
                                    writer.WriteLine("ImapEnabled:" + val.ToString());
                                }
                                if (propName == "imapuseprotocoldefaults")
                                {
                                    writer.WriteLine("IMAPUseProtocolDefaults:" + val.ToString());
                                }
                                if (propName == "imapmessagesretrievalmimeformat")
                                {
                                    writer.WriteLine("ImapMessagesRetrievalMimeFormat:" + val.ToString());
                                }
                                if (propName == "popenabled")
                                {
                                    writer.WriteLine("PopEnabled:" + val.ToString());
                                }
                                if (propName == "popuseprotocoldefaults")
                                {
                                    writer.WriteLine("PopUseProtocolDefaults:" + val.ToString());
                                }
                                if (propName == "popmessagesretrievalmimeformat")
                                {
                                    writer.WriteLine("PopMessagesRetrievalMimeFormat:" + val.ToString());
                                }
                                if (propName == "mapienabled")
                                {
                                    writer.WriteLine("MAPIEnabled:" + val.ToString());
                                }
                            }
                        }
                    }
                    writer.Close();

                    pipeline.Stop();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// Reads calendar processing settings for the alias and writes up to five "Label:value"
        /// lines after "Success". As in GetMailboxFeatures, properties with null values are left
        /// out and order follows the result object.
        /// </summary>
        private static void GetCalendarSetting(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {

                    pipeline.Commands.Add("Get-CalendarProcessing");
                    pipeline.Commands[0].Parameters.Add("Identity", strIdentity);
                    Collection<PSObject> collObjects = new Collection<PSObject>();

                    try
                    {
                        collObjects = pipeline.Invoke();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling Enable-Mailbox.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }


                    string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                    strOutFile = strOutFile + FILE_OUT;

                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.WriteLine("Success");

                    // Properties other than the five tested here are read and ignored.
                    foreach (PSObject outputResults in collObjects)
                    {
                        foreach (PSPropertyInfo prop in outputResults.Properties)
                        {
                            String propName = prop.Name;
                            Object val = prop.Value;

                            propName = propName.ToLower();
                            if (val != null)
                            {
                                if (propName == "automateprocessing")
                                {
                                    writer.WriteLine("AutomateProcessing:" + val.ToString());
                                }
                                if (propName == "removeforwardedmeetingnotifications")
                                {
                                    writer.WriteLine("RemoveForwardedMeetingNotifications:" + val.ToString());
                                }
                                if (propName == "removeoldmeetingmessages")
                                {
                                    writer.WriteLine("RemoveOldMeetingMessages:" + val.ToString());
                                }
                                if (propName == "addnewrequeststentatively")
                                {
                                    writer.WriteLine("AddNewRequestsTentatively:" + val.ToString());
                                }
                                if (propName == "processexternalmeetingmessages")
                                {
                                    writer.WriteLine("ProcessExternalMeetingMessages:" + val.ToString());
                                }
                            }
                        }
                    }
                    writer.Close();

                    pipeline.Stop();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// Lists users holding explicit, non-denied FullAccess on the mailbox named by the alias.
        /// Writes "Success" and then one User value per matching permission entry.
        /// </summary>
        private static void GetFullPermission(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {
                    // The filter keeps entries whose AccessRights text contains FullAccess, that
                    // are not inherited and not deny entries. So default inherited grants and
                    // explicit denials never reach the output.
                    pipeline.Commands.AddScript("param($identity) Get-MailboxPermission -identity $identity | where { ($_.AccessRights  -like \"*FullAccess*\")-and ($_.IsInherited -eq $false)-and ($_.Deny -eq $false) }");
                    // This binds to the script's param($identity) block. The alias is therefore
                    // passed as a value, not concatenated into the script string.
                    pipeline.Commands[0].Parameters.Add("identity", strIdentity);
                    ICollection<PSObject> collObjects = new Collection<PSObject>();

                    try
                    {
                        collObjects = pipeline.Invoke();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling script.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }


                    string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                    strOutFile = strOutFile + FILE_OUT;

                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.WriteLine("Success");

                    // Each matching permission entry gives at most one line, from its User
                    // property.
                    foreach (PSObject outputResults in collObjects)
                    {
                        foreach (PSPropertyInfo prop in outputResults.Properties)
                        {
                            String propName = prop.Name;
                            Object val = prop.Value;

                            propName = propName.ToLower();
                            if (val != null)
                            {
                                if (propName == "user")
                                {
                                    writer.WriteLine(val.ToString());
                                }
                            }
                        }
                    }
                    writer.Close();

                    pipeline.Stop();
                }
                runspace.Close();
            }
        }
        
        private static void SetScript(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {
                    pipeline.Commands.AddScript(strIdentity);

                    try
                    {
                        pipeline.Invoke();
                    }
                    catch(Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling script.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }

                    // A failure to write the success file is ignored here, which leaves whatever
                    // was in the output file before this run; FileMode.Create has already
                    // truncated it if the open succeeded.
                    try
                    {
                        string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                        strOutFile = strOutFile + FILE_OUT;

                        FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                        StreamWriter writer = new StreamWriter(outFn);
                        // Write, not WriteLine, so this file holds exactly "Success" with no
                        // trailing newline, unlike the other handlers.
                        writer.Write("Success");
                        writer.Close();
                    }
                    catch (Exception)
                    {

                    }
                    pipeline.Stop();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// Lists users with Send-As rights on the object named by the alias. Writes "Success" and
        /// then one User value per matching AD permission entry.
        /// </summary>
        private static void GetSendAsPermission(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {

                    // Keeps entries whose ExtendedRights text contains Send-As. Unlike the
                    // FullAccess query, inherited and deny entries are not filtered out here.
                    pipeline.Commands.AddScript("param($identity) Get-ADPermission -identity $identity | where {($_.ExtendedRights -like \"*Send-As*\")}");
                    // Binds the alias to param($identity) as a value, in the same way as
                    // GetFullPermission.
                    pipeline.Commands[0].Parameters.Add("identity", strIdentity);
                    Collection<PSObject> collObjects = new Collection<PSObject>();

                    try
                    {
                        collObjects = pipeline.Invoke();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }

                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        StringBuilder builder3 = new StringBuilder();
                        builder3.Append("Error calling script.");
                        foreach (object items in pipeline.Error.ReadToEnd())
                        {
                            builder3.AppendFormat("{0}\n", items.ToString());
                        }
                        throw new Exception(builder3.ToString());
                    }

                    string strOutFile = Path.GetDirectoryName(Application.ExecutablePath);
                    strOutFile = strOutFile + FILE_OUT;

                    FileStream outFn = new FileStream(strOutFile, FileMode.Create, FileAccess.Write);
                    StreamWriter writer = new StreamWriter(outFn);
                    writer.WriteLine("Success");

                    // Each kept entry contributes at most one line, from its User property.
                    foreach (PSObject outputResults in collObjects)
                    {
                        foreach (PSPropertyInfo prop in outputResults.Properties)
                        {
                            String propName = prop.Name;
                            Object val = prop.Value;

                            propName = propName.ToLower();
                            if (val != null)
                            {
                                if (propName == "user")
                                {
                                    writer.WriteLine(val.ToString());
                                }
                            }
                        }
                    }
                    writer.Close();
                    pipeline.Stop();
                }
                runspace.Close();
            }
        }

        /// <summary>
        /// Removes any pending move request for userEmail with confirmation off, in a runspace of
        /// its own. Called only from the "14" branch of MoveMailbox, before New-MoveRequest.
        /// </summary>
        private static void RemoveMoveRequest(string strIdentity, System.Management.Automation.Runspaces.RunspaceConfiguration config, System.Management.Automation.Runspaces.PSSnapInException warning)
        {
            using (System.Management.Automation.Runspaces.Runspace runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(config))
            {
                runspace.Open();
                using (System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline())
                {
                    pipeline.Commands.Add("Remove-MoveRequest");
                    pipeline.Commands[0].Parameters.Add("Identity", userEmail);
                    pipeline.Commands[0].Parameters.Add("Confirm", false);
                    // Neither the output nor pipeline.Error is inspected. Queued errors, such as a
                    // request not existing, do not stop MoveMailbox; an exception thrown by Invoke
                    // still would.
                    pipeline.Invoke();
                    pipeline.Stop();
                }
                runspace.Close();
            }
        }
    }
}
