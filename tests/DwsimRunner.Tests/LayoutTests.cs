/*
 * Tests the runner's layout features end to end, against a heater flowsheet that each test creates
 * and saves through the runner. The first test stores group metadata in the saved file, then
 * checks the geometry that inspect's layout view reports and the PNG previews it writes. The
 * second test fetches the heater's graphic name from that same inspect view and passes it in a
 * layout request. It then checks the node update, the stored metadata and the group annotations,
 * and finally checks that an unknown graphic name makes the request fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static Runner;

/// <summary>Jobs 11 and 12: the layout view of inspect with its PNG previews, and the layout action.</summary>
public class LayoutTests
{
    /// <summary>Stores layout metadata in a saved flowsheet through the automation assembly, as the calling program would.</summary>
    private static void StoreLayoutMetadata(string path, string json)
    {
        // Loads the automation assembly from the DWSIM home folder by reflection, so the test
        // needs no compile-time reference to it.
        Assembly assembly = Assembly.LoadFrom(Path.Combine(Home, "DWSIM.Automation.dll"));
        object automation = Activator.CreateInstance(assembly.GetType("DWSIM.Automation.Automation3"));
        object sim = automation.GetType().GetMethod("LoadFlowsheet").Invoke(automation, new object[] { path });
        ((IDictionary<string, object>)sim.GetType().GetProperty("ExtraProperties").GetValue(sim, null))["ChemELLM_layout_v1"] = json;
        // Writes the flowsheet back to the same path, so the next runner request reads the
        // metadata stored under the ChemELLM_layout_v1 key.
        automation.GetType().GetMethod("SaveFlowsheet").Invoke(automation, new object[] { sim, path, true });
    }

    /// <summary>
    /// A plain cast, so JSON objects can be read with nested indexing.
    /// </summary>
    private static Dictionary<string, object> Map(object value) { return (Dictionary<string, object>)value; }

    [Fact]
    public void InspectLayoutReportsGeometryAndWritesPreviews()
    {
        Runner runner = new Runner();
        string path = runner.SavedHeater();
        // g2 gets only two bounds values, so it is reported in the metadata but gets no preview.
        StoreLayoutMetadata(path, "{\"groups\": [{\"id\": \"g1\", \"bounds\": [0, 0, 2000, 500]}, {\"id\": \"g2\", \"bounds\": [0, 0]}]}");
        Dictionary<string, object> request = Parse("{'action': 'inspect', 'view': 'layout'}");
        request["flowsheet_path"] = path;
        Dictionary<string, object> graphics = Map(runner.Ok(request)["graphics"]);

        Dictionary<string, object> heater = Tagged(graphics["nodes"], "H1");
        Assert.Equal(300, Number(heater["x"]));
        // The label box reaches 2.8 font sizes (10) plus 8 below the 40-high shape.
        Assert.Equal(76, Number(((object[])heater["label_bounds"])[3]), 6);
        Assert.True(Number(heater["label_width"]) > 0);
        Assert.Single((object[])heater["input_ports"]);
        Assert.NotNull(heater["energy_port"]);
        // F2 connects to M1 at target port 1, so the mixer's second input port must be reported as
        // attached.
        Assert.Equal(true, Map(((object[])Tagged(graphics["nodes"], "M1")["input_ports"])[1])["attached"]);
        // E1 is the only connection whose source is E1, so Single finds the energy edge into the
        // heater.
        Dictionary<string, object> edge = ((object[])graphics["edges"]).Cast<Dictionary<string, object>>().Single(e => (string)e["source"] == "E1");
        Assert.Equal(true, edge["target_energy"]);
        Assert.True(((object[])edge["points"]).Length >= 2);
        // Both groups come back in the metadata, including g2 with its short bounds.
        Assert.Equal(2, ((object[])Map(graphics["metadata"])["groups"]).Length);

        // The overview, then g1 tiled into 0-1900 and 1800-2000 across; g2 has no four bounds.
        string[] previews = ((object[])graphics["previews"]).Select(p => (string)Map(p)["path"]).ToArray();
        Assert.Equal(new[] { "overview.png", "group-g1-1.png", "group-g1-2.png" }, previews.Select(Path.GetFileName));
        foreach (string preview in previews)
        {
            // Previews go into a preview folder under the runner's working folder.
            Assert.Equal(Path.Combine(runner.Folder, "preview"), Path.GetDirectoryName(preview));
            // Every preview must start with the PNG signature bytes.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(preview).Take(4));
        }
    }

    [Fact]
    public void LayoutAppliesNodesAndSerializesGroupGraphics()
    {
        Runner runner = new Runner();
        Dictionary<string, object> request = Parse("{'action': 'inspect', 'view': 'layout'}");
        request["flowsheet_path"] = runner.SavedHeater();
        // Layout nodes are matched by graphic name rather than by tag, so the name comes from the
        // inspect result.
        string heater = (string)Tagged(Map(runner.Ok(request)["graphics"])["nodes"], "H1")["name"];
        request["action"] = "layout";
        // The title has characters that must be escaped in XML, and the width 600.5 is not a whole
        // number.
        request["compiled_layout"] = Parse("{'nodes': [{'name': '" + heater + "', 'x': 320, 'y': 40, 'width': 60, 'flipped_h': true}]," +
                                           " 'groups': [{'id': 'g1', 'title': 'Heat <&> cool', 'bounds': [0, 0, 600.5, 300]}]}");
        Dictionary<string, object> result = runner.Ok(request);

        Assert.Equal(320, Number(Map(((object[])result["graphic_updates"]).Single())["x"]));
        Assert.Equal(false, result["solver_executed"]);
        // The stored metadata must match the compiled layout exactly, compared through their
        // serialized JSON.
        Assert.Equal(Json.Serialize(request["compiled_layout"]), Json.Serialize(result["metadata"]));
        string[] annotations = ((object[])result["annotations"]).Cast<string>().ToArray();
        Assert.Equal(2, annotations.Length);
        System.Xml.Linq.XElement frame = System.Xml.Linq.XElement.Parse(annotations[0]), title = System.Xml.Linq.XElement.Parse(annotations[1]);
        Assert.Equal("CHEMELLM-LAYOUT-g1-frame", (string)frame.Element("Name"));
        // The 600.5 bounds width appears rounded to 601.
        Assert.Equal("601", (string)frame.Element("Width"));
        Assert.Equal("CHEMELLM-LAYOUT-g1-title", (string)title.Element("Name"));
        Assert.Contains("Heat &lt;&amp;&gt; cool</div>", (string)title.Element("Text"));

        // A node name with no matching graphic makes the whole request fail.
        request["compiled_layout"] = Parse("{'nodes': [{'name': 'NOPE', 'x': 0}], 'groups': []}");
        Assert.Contains("Graphic not found: NOPE", runner.Fails(request));
    }
}
