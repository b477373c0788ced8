/*
 * Runs the runner's catalog, create, run, inspect and check actions against the heater model or a
 * saved copy of it, and finds answers by tag. Create and run are checked with mass and energy
 * balances worked from the returned numbers. Inspect and check are checked for what they leave
 * out: no solving, no saving, null result sections. The last test spoils one part of an otherwise
 * valid create request per case and expects a failure whose text contains the given message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Runner;

/// <summary>Jobs 3 to 7: catalog, create, run, inspect and check, and the mistakes the runner checks for.</summary>
public class FlowsheetTests
{
    [Fact]
    public void CatalogListsCompoundsPackagesAndObjectTypes()
    {
        Dictionary<string, object> result = new Runner().Ok(Parse("{'action': 'catalog'}"));
        Dictionary<string, object> water = ((object[])result["compounds"]).Cast<Dictionary<string, object>>().Single(c => (string)c["name"] == "Water");
        // 7732-18-5 is the CAS number of water.
        Assert.Equal("7732-18-5", water["cas"]);
        Assert.Equal("H2O", water["formula"]);
        Assert.Contains("Peng-Robinson (PR)", ((object[])result["property_packages"]).Cast<string>());
        Assert.Contains("OT_Recycle", ((object[])result["object_types"]).Cast<string>());
    }

    [Fact]
    public void CreateBuildsSolvesReadsAndSaves()
    {
        Runner runner = new Runner();
        Dictionary<string, object> request = Parse("{'action': 'create'}");
        request["model"] = HeaterModel();
        request["save_path"] = runner.PathOf("heater.dwsim");
        Dictionary<string, object> result = runner.Ok(request);

        Assert.Equal(true, result["solved"]);
        Assert.Empty((object[])result["result_errors"]);
        Dictionary<string, object> product = Tagged(result["streams"], "P");
        // Feeds F1 and F2 total 3 kg/s (1 and 2, as the run test's flows show), and H1's outlet
        // temperature of 360 K sets P.
        Assert.Equal(3, Number(product["mass_flow_kg_s"]), 9);
        Assert.Equal(360, Number(product["temperature_k"]), 9);
        Dictionary<string, object> flows = (Dictionary<string, object>)product["component_mass_flows_kg_s"];
        Assert.Equal(3, Number(flows["Water"]) + Number(flows["Methanol"]), 9);
        // Element flows from component flows: water 18.015 g/mol (2 H, 1 O), methanol 32.042 g/mol (1 C, 4 H, 1 O).
        double water = Number(flows["Water"]) / 18.015 * 1000, methanol = Number(flows["Methanol"]) / 32.042 * 1000;
        // Mole flows are kg/s divided by g/mol times 1000; for example, 1 kg/s of water is 1 /
        // 18.015 × 1000 ≈ 55.5 mol/s.
        Dictionary<string, object> elements = (Dictionary<string, object>)product["element_flows_mol_s"];
        Assert.Equal(methanol, Number(elements["C"]), 6);
        Assert.Equal(2 * water + 4 * methanol, Number(elements["H"]), 6);
        Assert.Equal(water + methanol, Number(elements["O"]), 6);
        // Enthalpy flow in kW is the specific enthalpy in kJ/kg times P's 3 kg/s.
        Assert.Equal(Number(product["specific_enthalpy_kj_kg"]) * 3, Number(product["enthalpy_flow_kw"]), 6);

        // Energy balance: H1's duty must equal P's enthalpy flow minus both feeds', so no other
        // unit may add energy.
        double feeds = Number(Tagged(result["streams"], "F1")["enthalpy_flow_kw"]) + Number(Tagged(result["streams"], "F2")["enthalpy_flow_kw"]);
        double duty = Number(Tagged(result["unit_operations"], "H1")["net_energy_input_kw"]);
        Assert.Equal(Number(product["enthalpy_flow_kw"]) - feeds, duty, 6);
        Assert.Equal(duty, Number(Tagged(result["energy_streams"], "E1")["energy_flow_kw"]), 9);
        Assert.Equal(6, ((object[])result["connections"]).Length);
        Assert.Equal(runner.PathOf("heater.dwsim"), result["saved_flowsheet"]);
        Assert.True(File.Exists(runner.PathOf("heater.dwsim")));
    }

    [Fact]
    public void RunAppliesStagedInitializationAndUpdates()
    {
        Runner runner = new Runner();
        // Initialization is a list of stages, each a list of updates. Each stage is solved and
        // reported before the next, and updates are applied after all stages.
        Dictionary<string, object> request = Parse(@"{'action': 'run',
            'initialization': [[{'tag': 'H1', 'parameters': {'OutletTemperature': 340}}], [{'tag': 'F2', 'mass_flow_kg_s': 3}]],
            'updates': [{'tag': 'F1', 'mass_flow_kg_s': 2}]}");
        request["flowsheet_path"] = runner.SavedHeater();
        request["save_path"] = runner.PathOf("run.dwsim");
        Dictionary<string, object> result = runner.Ok(request);

        object[] stages = (object[])result["initialization"];
        Assert.Equal(2, stages.Length);
        // After stage one only H1's outlet has changed, so P is at 340 K and still 3 kg/s.
        Dictionary<string, object> first = Tagged(((Dictionary<string, object>)stages[0])["streams"], "P");
        Assert.Equal(340, Number(first["temperature_k"]), 9);
        Assert.Equal(3, Number(first["mass_flow_kg_s"]), 9);
        // Stage two raises F2 to 3 kg/s and P rises by 1 to 4, so F2 was 2 kg/s and F1 1 kg/s.
        Assert.Equal(4, Number(Tagged(((Dictionary<string, object>)stages[1])["streams"], "P")["mass_flow_kg_s"]), 9);
        // The update then sets F1 to 2 kg/s, giving 2 + 3 = 5 kg/s.
        Assert.Equal(5, Number(Tagged(result["streams"], "P")["mass_flow_kg_s"]), 9);
        Assert.True(File.Exists(runner.PathOf("run.dwsim")));
    }

    [Fact]
    public void InspectReadsEveryObjectWithoutSolvingOrSaving()
    {
        Runner runner = new Runner();
        string path = runner.SavedHeater();
        // The bytes are compared before and after to prove that inspect writes nothing to the
        // file.
        byte[] saved = File.ReadAllBytes(path);
        Dictionary<string, object> request = Parse("{'action': 'inspect'}");
        request["flowsheet_path"] = path;
        Dictionary<string, object> all = runner.Ok(request);
        // The same request is sent again with object_tags limited to H1, which brings in the
        // detailed properties list.
        request["object_tags"] = new[] { "H1" };
        Dictionary<string, object> selected = runner.Ok(request);

        Assert.Equal(7, ((object[])all["objects"]).Length);
        Dictionary<string, object> heater = Tagged(all["objects"], "H1");
        // Without object_tags an object lists parameters and settings but no properties.
        Assert.False(heater.ContainsKey("properties"));
        Assert.Contains(((object[])heater["parameters"]).Cast<Dictionary<string, object>>(), p => (string)p["name"] == "OutletTemperature");
        Assert.Equal(360, Number(((Dictionary<string, object>)heater["settings"])["OutletTemperature"]), 9);
        Assert.Single((object[])heater["input_ports"]);
        Assert.Equal(true, ((Dictionary<string, object>)heater["energy_connector"])["attached"]);
        Assert.Null(all["streams"]);
        Assert.False(all.ContainsKey("saved_flowsheet"));
        Assert.Equal(saved, File.ReadAllBytes(path));

        Assert.Single((object[])selected["objects"]);
        // Each property carries an id, a unit and a writable flag; OutletTemperature is expected
        // in K and writable.
        Assert.Contains(((object[])Tagged(selected["objects"], "H1")["properties"]).Cast<Dictionary<string, object>>(),
                        p => (string)p["id"] == "OutletTemperature" && (string)p["unit"] == "K" && (bool)p["writable"]);
    }

    [Fact]
    public void CheckReadsAModelUnsolvedOrASavedFlowsheet()
    {
        Runner runner = new Runner();
        Dictionary<string, object> request = Parse("{'action': 'check'}");
        request["model"] = HeaterModel();
        // Check with a model builds it without solving, so H1 is uncalculated and P has no flow.
        Dictionary<string, object> built = runner.Ok(request);
        Assert.Equal(false, built["solved"]);
        Assert.Equal(false, Tagged(built["objects"], "H1")["calculated"]);
        Assert.Equal(0, Number(Tagged(built["objects"], "P")["mass_flow_kg_s"]));

        Dictionary<string, object> saved = runner.Ok(new Dictionary<string, object> { { "action", "check" }, { "flowsheet_path", runner.SavedHeater() } });
        // With a saved flowsheet the values solved at save time are read back unchanged.
        Assert.Equal(3, Number(Tagged(saved["objects"], "P")["mass_flow_kg_s"]), 9);
        Assert.Null(saved["unit_operations"]);
    }

    /// <summary>
    /// Each case spoils one part of a valid create request: an unknown type for M1, fractions for
    /// F1 naming only Water while Methanol is also selected, an update to a tag that does not
    /// exist, an update to a parameter H1 does not offer, and a second connection from F1's port 0
    /// into H1's port 0.
    /// </summary>
    [Theory]
    [InlineData("type", "Unsupported creation ObjectType: Blender")]
    [InlineData("fractions", "List all selected compounds for F1")]
    [InlineData("tag", "Object not found: NOPE")]
    [InlineData("parameter", "Inspect before setting model parameter: Foo")]
    [InlineData("connection", "Connection F1[0] -> H1[0]")]
    public void MistakesAreAnsweredByAFailureResult(string mistake, string message)
    {
        Runner runner = new Runner();
        Dictionary<string, object> model = HeaterModel();
        object[] objects = (object[])model["objects"];
        Dictionary<string, object> request = new Dictionary<string, object> { { "action", "create" }, { "model", model }, { "save_path", runner.PathOf("x.dwsim") } };
        if (mistake == "type") Tagged(objects, "M1")["type"] = "Blender";
        if (mistake == "fractions") Tagged(objects, "F1")["mole_fractions"] = Parse("{'Water': 1}");
        // Parse returns a dictionary, so the update list is wrapped under the key u and taken back
        // out.
        if (mistake == "tag") request["updates"] = Parse("{'u': [{'tag': 'NOPE', 'mass_flow_kg_s': 1}]}")["u"];
        if (mistake == "parameter") request["updates"] = Parse("{'u': [{'tag': 'H1', 'parameters': {'Foo': 1}}]}")["u"];
        if (mistake == "connection") model["connections"] = ((object[])model["connections"]).Concat(new[] { Parse("{'source': 'F1', 'target': 'H1', 'source_port': 0, 'target_port': 0}") }).ToArray();
        Assert.Contains(message, runner.Fails(request));
    }
}
