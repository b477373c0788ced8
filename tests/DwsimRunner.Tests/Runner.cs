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
    private static readonly string Scratch = Path.Combine(Path.GetTempPath(), "dwsimrunner-tests");
    internal readonly string Folder = Path.Combine(Scratch, Guid.NewGuid().ToString("N"));

    /// <summary>Each test run starts with an empty scratch folder.</summary>
    static Runner() { if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true); }

    internal Runner() { Directory.CreateDirectory(Folder); }

    private static string FindRoot()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "DwsimRunner.slnx"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder;
    }

    internal string PathOf(string name) { return Path.Combine(Folder, name); }

    /// <summary>
    /// JSON written with single quotes for readability, e.g. Parse("{'action': 'catalog'}").
    /// </summary>
    internal static Dictionary<string, object> Parse(string json) { return (Dictionary<string, object>)Json.DeserializeObject(json.Replace('\'', '"')); }

    /// <summary>The heater model: two feeds mixed, heated to 360 K with energy stream E1, into product P.</summary>
    internal static Dictionary<string, object> HeaterModel()
    {
        return Parse(@"{'compounds': ['Water', 'Methanol'], 'property_package': 'Peng-Robinson (PR)', 'objects': [
            {'tag': 'F1', 'type': 'MaterialStream', 'x': 0, 'y': 0, 'temperature_k': 300, 'pressure_pa': 101325, 'mass_flow_kg_s': 1, 'mole_fractions': {'Water': 0.6, 'Methanol': 0.4}},
            {'tag': 'F2', 'type': 'MaterialStream', 'x': 0, 'y': 100, 'temperature_k': 350, 'mass_flow_kg_s': 2, 'mole_fractions': {'Water': 0.2, 'Methanol': 0.8}},
            {'tag': 'M1', 'type': 'Mixer', 'x': 100, 'y': 50}, {'tag': 'S1', 'type': 'MaterialStream', 'x': 200, 'y': 50},
            {'tag': 'H1', 'type': 'Heater', 'x': 300, 'y': 50, 'parameters': {'OutletTemperature': 360}},
            {'tag': 'E1', 'type': 'EnergyStream', 'x': 300, 'y': 150}, {'tag': 'P', 'type': 'MaterialStream', 'x': 400, 'y': 50}],
          'connections': [{'source': 'F1', 'target': 'M1', 'source_port': 0, 'target_port': 0}, {'source': 'F2', 'target': 'M1', 'source_port': 0, 'target_port': 1},
            {'source': 'M1', 'target': 'S1', 'source_port': 0, 'target_port': 0}, {'source': 'S1', 'target': 'H1', 'source_port': 0, 'target_port': 0},
            {'source': 'H1', 'target': 'P', 'source_port': 0, 'target_port': 0}, {'source': 'E1', 'target': 'H1', 'source_port': 0, 'target_port': 0}]}");
    }

    /// <summary>Creates the heater model and returns the path of the saved flowsheet.</summary>
    internal string SavedHeater()
    {
        Dictionary<string, object> request = Parse("{'action': 'create'}");
        request["model"] = HeaterModel();
        request["save_path"] = PathOf("heater.dwsim");
        Ok(request);
        return PathOf("heater.dwsim");
    }

    /// <summary>The entry with the given tag in a result list.</summary>
    internal static Dictionary<string, object> Tagged(object list, string tag)
    {
        foreach (Dictionary<string, object> item in (object[])list) if ((string)item["tag"] == tag) return item;
        throw new KeyNotFoundException(tag);
    }

    internal static double Number(object value) { return Convert.ToDouble(value); }

    /// <summary>Runs mono in the test's folder with the given arguments; returns the exit code and standard error.</summary>
    internal Tuple<int, string> Start(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "build", "runner", "DwsimRunner.exe") + "\" \"" + string.Join("\" \"", args) + "\"")
        { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = Folder };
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
