using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// Starts the built runner under Mono as a user does: writes the request file, runs
/// `mono build/runner/DwsimRunner.exe request.json result.json build/dwsim-home` and reads the result.
/// </summary>
internal class Runner
{
    internal static readonly string Root = FindRoot();
    internal static readonly string Home = Path.Combine(Root, "build", "dwsim-home");
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 33554432 };
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "dwsimrunner-" + Guid.NewGuid().ToString("N"));

    internal Runner() { Directory.CreateDirectory(Folder); }

    private static string FindRoot()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "DwsimRunner.slnx"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder;
    }

    internal string PathOf(string name) { return Path.Combine(Folder, name); }

    /// <summary>Runs mono with the given arguments and returns the exit code and standard error.</summary>
    internal static Tuple<int, string> Start(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "build", "runner", "DwsimRunner.exe") + "\" \"" + string.Join("\" \"", args) + "\"")
        { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, error);
        }
    }

    /// <summary>Writes the request, runs it with the given home folder and returns exit code and result.</summary>
    internal Tuple<int, Dictionary<string, object>> Run(object request, string home = null)
    {
        string name = Guid.NewGuid().ToString("N");
        File.WriteAllText(PathOf(name + ".json"), Json.Serialize(request));
        int code = Start(PathOf(name + ".json"), PathOf(name + ".out.json"), home ?? Home).Item1;
        return Tuple.Create(code, (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(PathOf(name + ".out.json"))));
    }

    /// <summary>Runs a request that must succeed.</summary>
    internal Dictionary<string, object> Ok(object request)
    {
        Tuple<int, Dictionary<string, object>> result = Run(request);
        if (result.Item1 != 0) throw new Exception("Runner failed: " + result.Item2["error"]);
        return result.Item2;
    }

    /// <summary>Runs a request that must fail, and returns its error text.</summary>
    internal string Fails(object request)
    {
        Tuple<int, Dictionary<string, object>> result = Run(request);
        if (result.Item1 != 1 || !Equals(result.Item2["solved"], false)) throw new Exception("Runner did not fail with exit 1");
        return (string)result.Item2["error"];
    }
}
