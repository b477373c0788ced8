/*
 * Drives the runner with create and run requests built from single-quoted JSON text, and checks
 * the dictionaries it answers with. The features covered are property packages with binary
 * interaction pairs, conversion and equilibrium reactions grouped into a set and bound to a
 * reactor, and structured specs for a column, splitter, shortcut column and recycle. Each test
 * makes its own Runner and edits a base model (HeaterModel, ReactorModel or SpecModel) before
 * sending it. Failures are read as the text that runner.Fails returns and matched by substring.
 * The last test loads the file that create saved, so create must come before run on the same
 * runner.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Runner;

/// <summary>Jobs 8 to 10: property packages with binary interactions, reactions, and structured specs.</summary>
public class ConfigurationTests
{
    /// <summary>
    /// Wraps a model in a create request that saves to model.dwsim as given by runner.PathOf, the
    /// same name the run test later loads.
    /// </summary>
    private static Dictionary<string, object> Create(Runner runner, Dictionary<string, object> model)
    {
        return new Dictionary<string, object> { { "action", "create" }, { "model", model }, { "save_path", runner.PathOf("model.dwsim") } };
    }

    private static Dictionary<string, object> Package(string key, string name, string interaction)
    {
        // Parse returns a dictionary, so the interaction text is wrapped in an object holding an
        // interactions list. Key and name are then set as plain strings. The interaction argument
        // holds one pair object, so the list has one entry.
        Dictionary<string, object> package = Parse("{'interactions': [" + interaction + "]}");
        package["key"] = key;
        package["name"] = name;
        return package;
    }

    /// <summary>
    /// One Water–Methanol NRTL pair with numeric A12 and alpha12 plus free-text source, conditions
    /// and notes, which the first test expects to come back unchanged with the pair.
    /// </summary>
    private const string WaterMethanol = "{'compound1': 'Water', 'compound2': 'Methanol', 'model': 'NRTL', 'parameters': {'A12': 120.5, 'alpha12': 0.3}, 'source': 'fit', 'conditions': '300-350 K', 'notes': 'checked'}";

    [Fact]
    public void PackagesAreCreatedByKeyAndUserInteractionsReported()
    {
        Runner runner = new Runner();
        // Only F1 is pointed at the new package, so F2 keeps the model's main package and the two
        // streams must report different package ids.
        Dictionary<string, object> model = HeaterModel();
        model["property_packages"] = new[] { Package("nrtl1", "NRTL", WaterMethanol) };
        Tagged(model["objects"], "F1")["property_package"] = "nrtl1";
        Dictionary<string, object> result = runner.Ok(Create(runner, model));

        // Single both finds the package by key and fails the test if more than one package has the
        // key nrtl1.
        Dictionary<string, object> package = ((object[])result["property_packages"]).Cast<Dictionary<string, object>>().Single(p => (string)p["key"] == "nrtl1");
        Assert.Equal("NRTLPropertyPackage", package["type"]);
        Assert.Equal(package["id"], Tagged(result["streams"], "F1")["property_package_id"]);
        Assert.NotEqual(package["id"], Tagged(result["streams"], "F2")["property_package_id"]);
        // Exactly one interaction pair is expected for the package: the one supplied.
        Dictionary<string, object> pair = (Dictionary<string, object>)((object[])package["interactions"]).Single();
        Assert.Equal("user_specified", pair["origin"]);
        Assert.Equal("fit", pair["source"]);
        Assert.Equal("300-350 K", pair["conditions"]);
        Assert.Equal("checked", pair["notes"]);
        Assert.Equal(120.5, Number(((Dictionary<string, object>)pair["parameters"])["A12"]));
        // The package not keyed nrtl1 is the model's main one, so exactly two packages are
        // expected. Its one pair was never supplied, so it must carry the default origin rather
        // than user_specified.
        Dictionary<string, object> main = ((object[])result["property_packages"]).Cast<Dictionary<string, object>>().Single(p => (string)p["key"] != "nrtl1");
        Assert.Equal("missing_or_implicit_default", ((Dictionary<string, object>)((object[])main["interactions"]).Single())["origin"]);
    }

    /// <summary>
    /// In each case a valid nrtl1 package comes first and a second package follows. The first three
    /// reuse the key nrtl1 with the NRTL model, so the failure comes from the pair itself: a PR
    /// pair under NRTL, Water and Methanol in reversed order, and a text value where a number is
    /// needed. The fourth reuses the key with a different model.
    /// </summary>
    [Theory]
    [InlineData("nrtl1", "NRTL", "{'compound1': 'Water', 'compound2': 'Methanol', 'model': 'PR', 'parameters': {'kij': 0.1}}", "Interaction model does not match property package: nrtl1")]
    [InlineData("nrtl1", "NRTL", "{'compound1': 'Methanol', 'compound2': 'Water', 'model': 'NRTL', 'parameters': {'A12': 1}}", "Use the compound orientation returned by inspect")]
    [InlineData("nrtl1", "NRTL", "{'compound1': 'Water', 'compound2': 'Methanol', 'model': 'NRTL', 'parameters': {'comment': 'x'}}", "Inspect numeric interaction member before setting: comment")]
    [InlineData("nrtl1", "UNIQUAC", "{'compound1': 'Water', 'compound2': 'Methanol', 'model': 'UNIQUAC', 'parameters': {'A12': 1}}", "Existing package key has a different model: nrtl1")]
    public void PackageMistakesAreRejected(string key, string name, string interaction, string message)
    {
        Runner runner = new Runner();
        Dictionary<string, object> model = HeaterModel();
        model["property_packages"] = new[] { Package("nrtl1", "NRTL", WaterMethanol), Package(key, name, interaction) };
        Assert.Contains(message, runner.Fails(Create(runner, model)));
    }

    /// <summary>
    /// A feed F1, a conversion reactor R1 and an outlet V, with burn's stoichiometry and the
    /// reactor's set key as arguments, so one template serves the valid case and each mistake. Both
    /// reactions belong to set1. Synthesis is an equilibrium reaction with a constant of 2.5
    /// between 400 and 600 K.
    /// </summary>
    private static Dictionary<string, object> ReactorModel(string stoichiometry, string set)
    {
        return Parse(@"{'compounds': ['Hydrogen', 'Oxygen', 'Water', 'Carbon monoxide', 'Methanol'], 'property_package': 'Peng-Robinson (PR)',
          'reactions': [{'key': 'burn', 'type': 'Conversion', 'source': 'combustion', 'stoichiometry': " + stoichiometry + @", 'base_compound': 'Hydrogen',
                         'phase': 'Vapor', 'conversion': 0.5, 'temperature_min_k': 300, 'temperature_max_k': 1500},
                        {'key': 'synthesis', 'type': 'Equilibrium', 'source': 'methanol', 'stoichiometry': {'Carbon monoxide': -1, 'Hydrogen': -2, 'Methanol': 1},
                         'base_compound': 'Carbon monoxide', 'phase': 'Vapor', 'equilibrium': 'Constant', 'equilibrium_constant': 2.5,
                         'temperature_min_k': 400, 'temperature_max_k': 600}],
          'reaction_sets': [{'key': 'set1', 'reactions': ['burn', 'synthesis']}],
          'objects': [{'tag': 'F1', 'type': 'MaterialStream', 'x': 0, 'y': 0, 'temperature_k': 500, 'mass_flow_kg_s': 1,
                       'mole_fractions': {'Hydrogen': 0.5, 'Oxygen': 0.2, 'Water': 0, 'Carbon monoxide': 0.3, 'Methanol': 0}},
                      {'tag': 'R1', 'type': 'RCT_Conversion', 'x': 100, 'y': 0, 'spec': {'mode': 'reaction', 'reaction_set': '" + set + @"'}},
                      {'tag': 'V', 'type': 'MaterialStream', 'x': 200, 'y': 0}],
          'connections': [{'source': 'F1', 'target': 'R1', 'source_port': 0, 'target_port': 0}, {'source': 'R1', 'target': 'V', 'source_port': 0, 'target_port': 0}]}");
    }

    /// <summary>
    /// 2 Hydrogen + 1 Oxygen -&gt; 2 Water balances: H is 4 on each side and O is 2.
    /// </summary>
    private const string Burn = "{'Hydrogen': -2, 'Oxygen': -1, 'Water': 2}";

    [Fact]
    public void ReactionsAndSetsAreCreatedAndAReactorBound()
    {
        Runner runner = new Runner();
        Dictionary<string, object> result = runner.Ok(Create(runner, ReactorModel(Burn, "set1")));

        Dictionary<string, object>[] reactions = ((object[])result["reactions"]).Cast<Dictionary<string, object>>().ToArray();
        // Ordering the reported names makes the check independent of the order the runner lists
        // reactions in.
        Assert.Equal(new[] { "burn", "synthesis" }, reactions.Select(r => (string)r["Name"]).OrderBy(n => n));
        Dictionary<string, object> burn = reactions.Single(r => (string)r["Name"] == "burn"), synthesis = reactions.Single(r => (string)r["Name"] == "synthesis");
        // The conversion of 0.5 is expected back in Expression as the text 50, a percentage.
        Assert.Equal("50", burn["Expression"]);
        Assert.Equal(1500, Number(burn["Tmax"]));
        Assert.Equal("Constant", synthesis["KExprType"]);
        Assert.Equal(2.5, Number(synthesis["ConstantKeqValue"]));
        Dictionary<string, object> reactor = Tagged(result["unit_operations"], "R1");
        // Binding a set is expected to mark R1 reactive and to keep the structured spec, with its
        // set key, in the reactor's settings.
        Assert.Equal(true, reactor["reactive"]);
        Assert.Equal("set1", ((Dictionary<string, object>)((Dictionary<string, object>)reactor["settings"])["structured_spec"])["reaction_set"]);
    }

    /// <summary>
    /// Case one gives 1 Water for 2 Hydrogen, so both H (4 against 2) and O (2 against 1) are off,
    /// and the expected message names H. In case two, Ethanol is not among the model's compounds.
    /// In case three, the reactor names set2, which is never defined.
    /// </summary>
    [Theory]
    [InlineData("{'Hydrogen': -2, 'Oxygen': -1, 'Water': 1}", "set1", "Unbalanced reaction element H: burn")]
    [InlineData("{'Hydrogen': -2, 'Oxygen': -1, 'Ethanol': 2}", "set1", "Reaction compound not selected: Ethanol")]
    [InlineData(Burn, "set2", "Reaction set not found: set2")]
    public void ReactionMistakesAreRejected(string stoichiometry, string set, string message)
    {
        Runner runner = new Runner();
        Assert.Contains(message, runner.Fails(Create(runner, ReactorModel(stoichiometry, set))));
    }

    /// <summary>
    /// Chains F into column C1 with distillate D and bottoms B. D feeds splitter SP with outlets D1
    /// and D2, D1 feeds shortcut column SC, and D2 feeds recycle RY with outlet RO. Each unit gets
    /// a structured spec whose mode names the kind of spec.
    /// </summary>
    private static Dictionary<string, object> SpecModel()
    {
        return Parse(@"{'compounds': ['Benzene', 'Toluene'], 'property_package': 'Peng-Robinson (PR)',
          'objects': [{'tag': 'F', 'type': 'MaterialStream', 'x': 0, 'y': 0, 'temperature_k': 360, 'mass_flow_kg_s': 1, 'mole_fractions': {'Benzene': 0.5, 'Toluene': 0.5}},
            {'tag': 'C1', 'type': 'DistillationColumn', 'x': 100, 'y': 0, 'spec': {'mode': 'column', 'column': {'stages': 5, 'condenser': 'Partial_Condenser',
              'maximum_iterations': 50, 'solver_tolerance': 0.001, 'external_tolerance': 0.01, 'top_pressure_pa': 100000, 'bottom_pressure_pa': 120000,
              'stage_efficiency': 0.8, 'feed_stages': {'F': 3}, 'distillate_stream': 'D', 'bottoms_stream': 'B',
              'condenser_spec': {'type': 'Stream_Ratio', 'value': 2, 'unit': '', 'component': ''},
              'reboiler_spec': {'type': 'Component_Fraction', 'value': 0.95, 'unit': '', 'component': 'Toluene'}}}},
            {'tag': 'D', 'type': 'MaterialStream', 'x': 200, 'y': 0}, {'tag': 'B', 'type': 'MaterialStream', 'x': 200, 'y': 100},
            {'tag': 'SP', 'type': 'Splitter', 'x': 300, 'y': 0, 'spec': {'mode': 'split_ratios', 'ratios': [0.6, 0.4]}},
            {'tag': 'D1', 'type': 'MaterialStream', 'x': 400, 'y': 0}, {'tag': 'D2', 'type': 'MaterialStream', 'x': 400, 'y': 100},
            {'tag': 'SC', 'type': 'ShortcutColumn', 'x': 500, 'y': 0, 'spec': {'mode': 'shortcut', 'light_key': 'Benzene', 'heavy_key': 'Toluene',
              'light_key_in_bottoms': 0.01, 'heavy_key_in_distillate': 0.02, 'reflux_ratio': 1.5, 'pressure_pa': 150000}},
            {'tag': 'RY', 'type': 'OT_Recycle', 'x': 600, 'y': 0, 'spec': {'mode': 'recycle', 'temperature_tolerance_k': 0.5}},
            {'tag': 'RO', 'type': 'MaterialStream', 'x': 700, 'y': 0}],
          'connections': [{'source': 'F', 'target': 'C1', 'source_port': 0, 'target_port': 0}, {'source': 'C1', 'target': 'D', 'source_port': 0, 'target_port': 0},
            {'source': 'C1', 'target': 'B', 'source_port': 1, 'target_port': 0}, {'source': 'D', 'target': 'SP', 'source_port': 0, 'target_port': 0},
            {'source': 'SP', 'target': 'D1', 'source_port': 0, 'target_port': 0}, {'source': 'SP', 'target': 'D2', 'source_port': 1, 'target_port': 0},
            {'source': 'D1', 'target': 'SC', 'source_port': 0, 'target_port': 0}, {'source': 'D2', 'target': 'RY', 'source_port': 0, 'target_port': 0},
            {'source': 'RY', 'target': 'RO', 'source_port': 0, 'target_port': 0}]}");
    }

    private static Dictionary<string, object> Settings(Dictionary<string, object> result, string tag)
    {
        return (Dictionary<string, object>)Tagged(result["unit_operations"], tag)["settings"];
    }

    [Fact]
    public void StructuredSpecsAreAppliedAndReported()
    {
        Runner runner = new Runner();
        Dictionary<string, object> result = runner.Ok(Create(runner, SpecModel()));

        Dictionary<string, object> column = Settings(result, "C1");
        // Five stages from 100000 Pa at the top to 120000 Pa at the bottom are expected in equal
        // steps of (120000 − 100000) / 4 = 5000 Pa.
        Assert.Equal(new[] { 100000.0, 105000, 110000, 115000, 120000 }, ((object[])column["stages"]).Select(s => Number(((Dictionary<string, object>)s)["pressure_pa"])));
        Assert.Equal("Partial_Condenser", column["CondenserType"]);
        Assert.Equal(50, column["MaxIterations"]);
        Dictionary<string, object> reboiler = (Dictionary<string, object>)((Dictionary<string, object>)column["column_specs"])["R"];
        Assert.Equal("Component_Fraction", reboiler["SType"]);
        // ComponentIndex 1 is Toluene's position in the compounds list, Benzene being 0.
        Assert.Equal(1, reboiler["ComponentIndex"]);
        Dictionary<string, object>[] streams = ((Dictionary<string, object>)column["material_streams"]).Values.Cast<Dictionary<string, object>>().ToArray();
        // The spec puts F on stage 3 and AssociatedStage is expected as 2, so the spec counts
        // stages from one and the setting from zero.
        Assert.Equal(2, streams.Single(s => (string)s["StreamBehavior"] == "Feed")["AssociatedStage"]);
        Assert.Contains(streams, s => (string)s["StreamBehavior"] == "Bottoms");
        Assert.Equal("column", ((Dictionary<string, object>)column["structured_spec"])["mode"]);
        // B is fed from C1's second output port (source_port 1), and that connection must be
        // reported.
        Assert.Contains(((object[])result["connections"]).Cast<Dictionary<string, object>>(), c => (string)c["source"] == "C1" && (string)c["target"] == "B");

        // Two ratios are given and three reported, the third being 0.
        Assert.Equal(new[] { 0.6, 0.4, 0 }, ((object[])Settings(result, "SP")["ratios"]).Select(Number));
        // A D2 flow of 0.4 kg/s under a ratio of 0.4 means D is expected to carry the whole 1 kg/s
        // of F.
        Assert.Equal(0.4, Number(Tagged(result["streams"], "D2")["mass_flow_kg_s"]), 9);
        Assert.Equal("Benzene", Settings(result, "SC")["m_lightkey"]);
        Assert.Equal(150000, Number(Settings(result, "SC")["m_boilerpressure"]));
        Dictionary<string, object> recycle = (Dictionary<string, object>)Tagged(result["unit_operations"], "RY")["diagnostics"];
        // The recycle's temperature_tolerance_k of 0.5 is expected among the diagnostics
        // tolerances under the key Temperatura.
        Assert.Equal(0.5, Number(((Dictionary<string, object>)recycle["tolerances"])["Temperatura"]));
        Assert.Equal("recycle", ((Dictionary<string, object>)Settings(result, "RY")["structured_spec"])["mode"]);
    }

    [Fact]
    public void PlainUpdateDropsTheStoredSpec()
    {
        Runner runner = new Runner();
        runner.Ok(Create(runner, SpecModel()));
        Dictionary<string, object> request = Parse("{'action': 'run', 'updates': [{'tag': 'C1', 'parameters': {'MaxIterations': 80, 'ReboilerDuty': 500, 'CondenserDuty': 450}}]}");
        // Loading from and saving to the same path overwrites the created model with the run's
        // result.
        request["flowsheet_path"] = request["save_path"] = runner.PathOf("model.dwsim");
        Dictionary<string, object> result = runner.Ok(request);
        Dictionary<string, object> column = Settings(result, "C1");
        Assert.Equal(80, column["MaxIterations"]);
        // A net energy input of 50 is ReboilerDuty 500 minus CondenserDuty 450.
        Assert.Equal(50, Number(Tagged(result["unit_operations"], "C1")["net_energy_input_kw"]));
        // A plain parameter update is expected to remove the stored structured spec from the
        // settings.
        Assert.False(column.ContainsKey("structured_spec"));
    }
}
