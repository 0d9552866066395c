/*
 * Every test runs on a private temporary folder that the constructor fills with the built
 * program's files and a copy of the sample organization, and Dispose deletes it. Run drives one
 * job end to end through that folder, and the environment it sets sends the program to the tools
 * folder for pwsh, to the stub modules and to the organization copy. Read jobs are checked against
 * the output text alone. Write jobs are also checked by parsing the organization copy afterwards
 * through Organization and Mailbox.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace BridaLio.Tests;

// Runs the built program as the README's start does: a copy of its output folder in a temporary folder,
// the input file written beside it, mono run on it with MONO_IOMAP=all, and the output file read;
// each test on a fresh copy of the sample organization.
public class ProgramTests : IDisposable
{
    // This assembly runs from tests/bin/<Configuration>/net10.0/; the program is built to src/bin/<Configuration>/net48/.
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The configuration name is read from the folder above this assembly's own, so a Debug test
    /// build runs src/bin/Debug/net48.
    /// </summary>
    static readonly string ProgramFolder = Path.Combine(Root, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48");

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and organization
    /// copy, and writes made by one test never reach another.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("bridalio").FullName;

    string OrganizationFile => Path.Combine(folder, "organization.json");

    public ProgramTests()
    {
        // Only the top-level files are copied. Pipeline.ps1 must be among them, because the stub
        // looks for it beside its own assembly.
        foreach (string file in Directory.GetFiles(ProgramFolder))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        File.Copy(Path.Combine(Root, "stubs", "organization.json"), OrganizationFile);
    }

    public void Dispose() => Directory.Delete(folder, true);

    // Writes the input file (line 1 the job, 3 the alias or script, 5 the domain controller, 7 the e-mail address,
    // 9 the database, 11 the Exchange version), runs the program and returns the output file.
    string Run(string job, string alias = "", string email = "", string database = "", string version = "14", string? modules = null)
    {
        // Joining with blank lines puts the values on the odd lines. For example, GET_FULL with
        // jsmith becomes "GET_FULL\n\njsmith\n\ndc01\n\n\n\n\n\n14\n", where e-mail and database
        // are empty.
        File.WriteAllText(Path.Combine(folder, "SysazoCreateMBIn.txt"), string.Join("\n\n", job, alias, "dc01", email, database, version) + "\n");
        var start = new ProcessStartInfo("mono", "BridaLio.exe") { WorkingDirectory = folder };
        start.Environment["MONO_IOMAP"] = "all";
        // The tools folder comes first, so the pwsh that the stub starts by name is looked up
        // there before the rest of PATH.
        start.Environment["PATH"] = Path.Combine(Root, ".tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        start.Environment["PSModulePath"] = modules ?? Path.Combine(Root, "stubs", "Modules");
        start.Environment["EXCHANGE_ORG"] = OrganizationFile;
        // The output file is read only after the program exits; there is no timeout, so a hung
        // program stalls the test.
        using (var process = Process.Start(start)!)
            process.WaitForExit();
        return File.ReadAllText(Path.Combine(folder, "SysazoCreateMBOut.txt"));
    }

    JsonNode Organization => JsonNode.Parse(File.ReadAllText(OrganizationFile))!;

    /// <summary>
    /// This gives null when no mailbox has the alias, and it throws if two mailboxes share it.
    /// </summary>
    JsonNode? Mailbox(string alias) => Organization["Mailboxes"]!.AsArray().SingleOrDefault(mailbox => (string?)mailbox!["Alias"] == alias);

    [Fact]
    public void SnapInNotInstalled()
    {
        // The temporary folder holds no module folders, so the snap-in lookup fails, and the test
        // expects the snap-in name and the error to reach the output.
        string output = Run("GET_OWAPOLICY", modules: folder);

        Assert.Contains("Microsoft.Exchange.Management.PowerShell.E2010", output);
        Assert.Contains("not installed", output);
    }

    /// <summary>
    /// Each expected output is Success followed by one newline-ended line per value. GET_SENDAS is
    /// given an upper-case address, and the two policy jobs take no alias.
    /// </summary>
    [Theory]
    [InlineData("GET_FULL", "jsmith", "Success\nNT AUTHORITY\\SELF\nCONTOSO\\mary.jones\n")]
    [InlineData("GET_SENDAS", "JOHN.SMITH@contoso.com", "Success\nNT AUTHORITY\\SELF\nCONTOSO\\mary.jones\n")]
    [InlineData("GET_CALENDAR", "jsmith", "Success\nAutomateProcessing:AutoAccept\nRemoveForwardedMeetingNotifications:False\n" +
        "RemoveOldMeetingMessages:True\nAddNewRequestsTentatively:True\nProcessExternalMeetingMessages:True\n")]
    [InlineData("GET_FEATURES", "jsmith", "Success\nActiveSyncEnabled:True\nActiveSyncMailboxPolicy:Default\nOWAEnabled:True\n" +
        "OWAMailboxPolicy:Staff\nImapEnabled:False\nIMAPUseProtocolDefaults:True\nImapMessagesRetrievalMimeFormat:BestBodyFormat\n" +
        "PopEnabled:True\nPopUseProtocolDefaults:False\nPopMessagesRetrievalMimeFormat:TextOnly\nMAPIEnabled:True\n")]
    [InlineData("GET_OWAPOLICY", "", "Success\nDefault\nStaff\n")]
    [InlineData("GET_ACTIVESYNC_POLICY", "", "Success\nDefault\nTrue\nFalse\nTrue\nRestricted\nFalse\nTrue\nFalse\n")]
    public void ReadJobs(string job, string alias, string expected)
    {
        Assert.Equal(expected, Run(job, alias));
    }

    [Theory]
    [InlineData("GET_SENDAS", "jsmith")]
    [InlineData("GET_OWAPOLICY", "")]
    [InlineData("GET_ACTIVESYNC_POLICY", "")]
    public void ReadJobWhoseQueryFails(string job, string alias)
    {
        // A lone brace cannot be parsed as JSON, so every query over the organization fails, and
        // the error text must replace Success.
        File.WriteAllText(OrganizationFile, "{");

        string output = Run(job, alias);

        Assert.DoesNotContain("Success", output);
        Assert.Contains("Conversion from JSON failed", output);
    }

    [Fact]
    public void CreateMailbox()
    {
        // The GET_FEATURES check reads the new mailbox by its e-mail address, and it expects
        // defaults that differ from jsmith's, such as IMAP enabled and POP using protocol
        // defaults.
        Assert.Equal("Success\n", Run("CREATE_MAILBOX", "anew", "ann.new@contoso.com", "DB03"));

        Assert.Equal("DB03", (string?)Mailbox("anew")!["Database"]);
        Assert.Equal("Success\nActiveSyncEnabled:True\nActiveSyncMailboxPolicy:Default\nOWAEnabled:True\nImapEnabled:True\n" +
            "IMAPUseProtocolDefaults:True\nImapMessagesRetrievalMimeFormat:BestBodyFormat\nPopEnabled:True\nPopUseProtocolDefaults:True\n" +
            "PopMessagesRetrievalMimeFormat:BestBodyFormat\nMAPIEnabled:True\n", Run("GET_FEATURES", "ann.new@contoso.com"));
    }

    [Fact]
    public void RemoveMailbox()
    {
        // Only the e-mail address is given, and the alias line stays empty. Checking mjones shows
        // that only the matching mailbox was removed.
        Assert.Equal("Success\n", Run("REMOVE_MAILBOX", email: "john.smith@contoso.com"));

        Assert.Null(Mailbox("jsmith"));
        Assert.NotNull(Mailbox("mjones"));
    }

    [Fact]
    public void MoveMailboxTwiceOnExchange2010()
    {
        Assert.Equal("Success\n", Run("MOVE_MAILBOX", email: "john.smith@contoso.com", database: "DB03"));
        Assert.Equal("Success\n", Run("MOVE_MAILBOX", email: "john.smith@contoso.com", database: "DB04"));

        Assert.Equal("DB04", (string?)Mailbox("jsmith")!["Database"]);
        // Single requires that exactly one move request remains after both moves, and that it
        // targets the second database.
        Assert.Equal("DB04", (string?)Organization["MoveRequests"]!.AsArray().Single()!["TargetDatabase"]);
    }

    [Fact]
    public void MoveMailboxOnExchange2007()
    {
        // Version 8 selects the Exchange 2007 path, and this test checks only the resulting
        // database, not any move request.
        Assert.Equal("Success\n", Run("MOVE_MAILBOX", email: "mary.jones@contoso.com", database: "DB03", version: "8"));

        Assert.Equal("DB03", (string?)Mailbox("mjones")!["Database"]);
    }

    [Fact]
    public void Script()
    {
        // Unlike the other jobs, a script's Success is expected without a trailing newline.
        Assert.Equal("Success", Run("SCRIPT", "Remove-Mailbox -Identity mjones -Confirm:$false"));

        Assert.Null(Mailbox("mjones"));
    }

    [Fact]
    public void ScriptThatDoesNotParse()
    {
        // The parser's own message is expected to reach the output file.
        Assert.Contains("Missing closing '}'", Run("SCRIPT", "Get-CasMailbox {"));
    }

    [Fact]
    public void AliasWithoutMailbox()
    {
        string output = Run("GET_CALENDAR", "nobody");

        Assert.DoesNotContain("Success", output);
        // The lookup error for an unknown alias is expected in place of Success.
        Assert.Contains("'nobody' couldn't be found", output);
    }
}
