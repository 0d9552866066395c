using System.Diagnostics;
using Xunit;

namespace BridaLio.Tests;

// Runs the built program as the README's start does: a copy of its output folder in a temporary folder,
// the input file written beside it, mono run on it with MONO_IOMAP=all, and the output file read.
public class ProgramTests : IDisposable
{
    // This assembly runs from tests/bin/<Configuration>/net10.0/; the program is built to src/bin/<Configuration>/net48/.
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string ProgramFolder = Path.Combine(Root, "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48");

    readonly string folder = Directory.CreateTempSubdirectory("bridalio").FullName;

    public ProgramTests()
    {
        foreach (string file in Directory.GetFiles(ProgramFolder))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(folder, true);

    // Writes the input file (line 1 the job, 3 the alias or script, 5 the domain controller, 7 the e-mail address,
    // 9 the database, 11 the Exchange version), runs the program and returns the output file.
    string Run(string job, string alias = "", string email = "", string database = "", string version = "14", string? modules = null)
    {
        File.WriteAllText(Path.Combine(folder, "SysazoCreateMBIn.txt"), string.Join("\n\n", job, alias, "dc01", email, database, version) + "\n");
        var start = new ProcessStartInfo("mono", "BridaLio.exe") { WorkingDirectory = folder };
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["PATH"] = Path.Combine(Root, ".tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        start.Environment["PSModulePath"] = modules ?? Path.Combine(Root, "stubs", "Modules");
        using (var process = Process.Start(start)!)
            process.WaitForExit();
        return File.ReadAllText(Path.Combine(folder, "SysazoCreateMBOut.txt"));
    }

    [Fact]
    public void SnapInNotInstalled()
    {
        string output = Run("GET_OWAPOLICY", modules: folder);

        Assert.Contains("Microsoft.Exchange.Management.PowerShell.E2010", output);
        Assert.Contains("not installed", output);
    }
}
