/*
 * Command-line bridge that drives the DWSIM simulation engine entirely through reflection: Main
 * reads a JSON request, creates or loads a flowsheet through the automation assembly, and writes a
 * JSON result file. Depending on the action it lists the catalog, or builds a flowsheet from a
 * model (compounds, packages, reactions, objects, connections, then structured specs), applies
 * staged initialization and updates, calculates, reads stream and unit results and saves. Every
 * engine member is reached by name at run time through Get, Set and Call, so no engine type is
 * referenced at compile time. Structured specs persist in each object's Annotation after a marker,
 * and package configuration persists in the flowsheet's ExtraProperties, so later runs can report
 * both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

internal class DwsimRunner
{
    /// <summary>
    /// Shared by request parsing, result writing and the metadata and annotation JSON; the length
    /// limit is raised to 33554432 characters so large result documents still serialize.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 33554432 };
    /// <summary>
    /// Names AddObject accepts for creation; the catalog action also returns this list as
    /// object_types.
    /// </summary>
    private static readonly string[] Creatable = new[] { "MaterialStream", "EnergyStream", "Mixer", "Splitter", "Heater", "Cooler", "Pump", "Compressor", "Expander", "Valve", "Vessel", "Tank", "HeatExchanger", "ShortcutColumn", "DistillationColumn", "AbsorptionColumn", "ReboiledAbsorber", "RefluxedAbsorber", "ComponentSeparator", "OT_Recycle", "RCT_Conversion", "RCT_Equilibrium" };
    /// <summary>
    /// Separates free annotation text from the JSON of the last structured spec: Remember appends
    /// after it, ReadAnnotation parses what follows it, and Apply cuts the annotation back to it.
    /// </summary>
    private const string Prefix = "\nChemELLM.spec:";
    /// <summary>
    /// Install folder, set in Main before Resolve is registered; Resolve reads it on every lookup.
    /// </summary>
    private static string Home;
    /// <summary>
    /// AssemblyResolve handler that probes the install folder, then its ThermoCS, Lib and extenders
    /// subfolders, for "&lt;simple name&gt;.dll"; returning null lets the load fail in the usual
    /// way.
    /// </summary>
    private static Assembly Resolve(object sender, ResolveEventArgs args)
    {
        foreach (string folder in new[] { Home, Path.Combine(Home, "ThermoCS"), Path.Combine(Home, "Lib"), Path.Combine(Home, "extenders") })
        {
            string path = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
            if (File.Exists(path)) return Assembly.LoadFrom(path);
        }
        return null;
    }
    /// <summary>
    /// Builds a dictionary from alternating keys and values: Dict("a", 1, "b", 2) gives {a: 1, b:
    /// 2}. Keys must be strings, an odd argument count throws on the missing value, and a repeated
    /// key keeps the last value.
    /// </summary>
    private static Dictionary<string, object> Dict(params object[] pairs)
    {
        var result = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]] = pairs[i + 1];
        return result;
    }
    private static Dictionary<string, object> Map(object value) { return (Dictionary<string, object>)value; }
    /// <summary>
    /// The fallback is returned only when the key is absent; a key present with a null value yields
    /// null, which is why callers compare the result with null.
    /// </summary>
    private static object Value(Dictionary<string, object> dictionary, string key, object fallback) { object result; return dictionary.TryGetValue(key, out result) ? result : fallback; }
    /// <summary>
    /// Invariant culture keeps numbers such as 0.5 written with a dot whatever the machine locale;
    /// null becomes the empty string.
    /// </summary>
    private static string Text(object value) { return System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; }

    /// <summary>
    /// Walks from the runtime type up the base chain with DeclaredOnly, so the most derived
    /// declaration of a name wins and a property redeclared in a subclass does not raise an
    /// ambiguous-match error.
    /// </summary>
    private static PropertyInfo Property(object obj, string name)
    {
        for (Type type = obj.GetType(); type != null; type = type.BaseType)
        {
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (property != null) return property;
        }
        return null;
    }
    /// <summary>
    /// Reads a member by name: a public instance property first, otherwise any declared instance
    /// field, public or not, anywhere along the base chain. A null object and a missing member both
    /// give null, so chains such as Get(Get(obj, "GraphicObject"), "Tag") yield null instead of
    /// throwing.
    /// </summary>
    private static object Get(object obj, string name)
    {
        if (obj == null) return null;
        PropertyInfo property = Property(obj, name);
        if (property != null) return property.GetValue(obj, null);
        for (Type type = obj.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field != null) return field.GetValue(obj);
        }
        return null;
    }
    /// <summary>
    /// Coerces a JSON value to a parameter type: nullable types are unwrapped, matching instances
    /// pass through, enums are parsed by exact, case-sensitive name, and anything else goes through
    /// Convert.ChangeType. An int target refuses fractions: 3.0 becomes 3, but 2.5 throws instead
    /// of being rounded.
    /// </summary>
    private static object ConvertArg(object value, Type type)
    {
        if (value == null) return null;
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsInstanceOfType(value)) return value;
        if (type.IsEnum) return Enum.Parse(type, Text(value), false);
        if (type == typeof(int) && System.Convert.ToDouble(value) != Math.Truncate(System.Convert.ToDouble(value))) throw new ArgumentException("Integer parameter cannot be fractional");
        return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Resolves overloads by name and argument count: each candidate whose arguments all convert is
    /// scored by how many needed conversion, and the lowest score wins. For ("x", 3) against
    /// (string, double) and (string, int), the int overload scores 0 and is chosen; on a tie the
    /// first method listed is kept. A null argument counts as no conversion. No usable overload
    /// throws MissingMethodException.
    /// </summary>
    private static object Call(object obj, string name, params object[] args)
    {
        MethodInfo selected = null;
        object[] converted = null;
        int fewestConversions = int.MaxValue;
        foreach (MethodInfo method in obj.GetType().GetMethods())
        {
            if (method.Name != name || method.GetParameters().Length != args.Length) continue;
            object[] candidate = new object[args.Length];
            bool success = true;
            int conversions = 0;
            for (int i = 0; i < args.Length; i++)
            {
                try
                {
                    Type target = method.GetParameters()[i].ParameterType;
                    candidate[i] = ConvertArg(args[i], target);
                    // Only values not already of the target type count, so an exact-type overload
                    // beats one that needs Convert.
                    if (args[i] != null && !target.IsInstanceOfType(args[i])) conversions++;
                }
                catch { success = false; break; }
            }
            if (success && conversions < fewestConversions) { selected = method; converted = candidate; fewestConversions = conversions; }
        }
        if (selected != null) return selected.Invoke(obj, converted);
        throw new MissingMethodException(obj.GetType().FullName, name);
    }
    /// <summary>
    /// Calls a parameterless method and returns null on any failure, whether the method is missing
    /// or the engine throws, so one unreadable stream value does not abort the whole read.
    /// </summary>
    private static object Optional(object obj, string name)
    {
        try { return Call(obj, name); }
        catch { return null; }
    }
    /// <summary>
    /// Tag shown on the flowsheet graphic; empty when the object has no graphic.
    /// </summary>
    private static string Tag(object obj) { return Text(Get(Get(obj, "GraphicObject"), "Tag")); }
    private static IDictionary Objects(object sim) { return (IDictionary)Get(sim, "SimulationObjects"); }
    /// <summary>
    /// Resolves a name supplied by the request against each simulation object's graphic tag or its
    /// Name. Two different objects matching throws as ambiguous and no match throws, so callers
    /// always receive exactly one object or an exception.
    /// </summary>
    private static object Find(object sim, string tag)
    {
        object result = null;
        foreach (DictionaryEntry item in Objects(sim))
        {
            if (Tag(item.Value) != tag && Text(Get(item.Value, "Name")) != tag) continue;
            if (result != null && result != item.Value) throw new ArgumentException("Ambiguous object tag: " + tag);
            result = item.Value;
        }
        if (result == null) throw new ArgumentException("Object not found: " + tag);
        return result;
    }
    /// <summary>
    /// Lists tunable model settings: public, readable, writable, non-indexed properties declared in
    /// types whose namespace starts with DWSIM.UnitOperations. and typed enum, double, int or bool.
    /// Enum values are reported as names together with every choice, and getters that throw are
    /// skipped. Apply uses this list as the set of names a spec may set.
    /// </summary>
    private static List<object> Parameters(object obj)
    {
        var result = new List<object>();
        foreach (PropertyInfo property in obj.GetType().GetProperties())
        {
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            string ns = property.DeclaringType.Namespace ?? "";
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0 || !ns.StartsWith("DWSIM.UnitOperations.") || !(type.IsEnum || type == typeof(double) || type == typeof(int) || type == typeof(bool))) continue;
            try { result.Add(Dict("name", property.Name, "value", type.IsEnum ? Text(property.GetValue(obj, null)) : property.GetValue(obj, null), "type", type.Name, "choices", type.IsEnum ? Enum.GetNames(type) : new string[0])); } catch { }
        }
        return result;
    }
    /// <summary>
    /// Asks the object for its own property ids of the given kind through its GetProperties method
    /// and returns them as strings.
    /// </summary>
    private static HashSet<string> PropertyIds(object obj, string kind)
    {
        HashSet<string> ids = new HashSet<string>();
        foreach (object id in (IEnumerable)Call(obj, "GetProperties", kind)) ids.Add(Text(id));
        return ids;
    }
    /// <summary>
    /// Reports every property id with its value, unit, description and whether it is writable,
    /// where writable means the id appears in the RW or WR list. A failure on one id becomes an
    /// entry holding the error message instead of stopping the list.
    /// </summary>
    private static List<object> Properties(object sim, object obj)
    {
        var result = new List<object>();
        var writable = PropertyIds(obj, "RW");
        writable.UnionWith(PropertyIds(obj, "WR"));
        foreach (string id in PropertyIds(obj, "ALL"))
        {
            try
            {
                string description = Text(Call(obj, "GetPropertyDescription", id));
                // When the object returns the bare id as its description, the flowsheet's
                // translation table is tried instead.
                if (description == id) description = Text(Call(sim, "GetTranslatedString", id));
                result.Add(Dict("id", id, "value", Call(obj, "GetPropertyValue", id, null), "unit", Call(obj, "GetPropertyUnit", id, null), "description", description, "writable", writable.Contains(id)));
            }
            catch (Exception error) { result.Add(Dict("id", id, "error", error.GetBaseException().Message)); }
        }
        return result;
    }
    /// <summary>
    /// Lists the connectors of the named graphic collection; index is the connector's position,
    /// matching the port numbers passed to ConnectObjects.
    /// </summary>
    private static List<object> Ports(object obj, string name)
    {
        var result = new List<object>();
        var connectors = Get(Get(obj, "GraphicObject"), name) as IEnumerable;
        if (connectors != null) foreach (object connector in connectors) result.Add(Dict("index", result.Count, "name", Text(Get(connector, "ConnectorName")), "attached", Get(connector, "IsAttached"), "type", Text(Get(connector, "Type"))));
        return result;
    }
    /// <summary>
    /// Applies one object spec in a fixed order: annotation trim, property package, temperature,
    /// pressure, mass flow, composition, model parameters, then native properties. Any rejected
    /// value throws ArgumentException, which Main turns into an error result.
    /// </summary>
    private static void Apply(object sim, object obj, Dictionary<string, object> spec)
    {
        string annotation = Text(Get(obj, "Annotation"));
        int marker = annotation.IndexOf(Prefix);
        // A spec that sets parameters or properties without a structured spec makes the remembered
        // one stale, so the annotation is cut back to the text before the marker and Settings no
        // longer reports structured_spec.
        if (Value(spec, "spec", null) == null && (Map(Value(spec, "parameters", Dict())).Count > 0 || Map(Value(spec, "properties", Dict())).Count > 0) && marker >= 0) Set(obj, "Annotation", annotation.Substring(0, marker));
        if (Value(spec, "property_package", null) != null) Set(obj, "PropertyPackage", Package(sim, Text(spec["property_package"])));
        // Keys map to setters in this order: temperature_k to SetTemperature, pressure_pa to
        // SetPressure, mass_flow_kg_s to SetMassFlow.
        foreach (string key in new[] { "temperature_k", "pressure_pa", "mass_flow_kg_s" }) if (Value(spec, key, null) != null) Call(obj, key == "temperature_k" ? "SetTemperature" : key == "pressure_pa" ? "SetPressure" : "SetMassFlow", System.Convert.ToDouble(spec[key], CultureInfo.InvariantCulture));
        if (Value(spec, "mole_fractions", null) != null) {
            Dictionary<string, object> fractions = Map(spec["mole_fractions"]);
            string[] compounds = (string[])Call(obj, "GetCompoundNames");
            // Composition must name every selected compound. With compounds [Water, Methanol] and
            // {Methanol: 0.4, Water: 0.6}, the array becomes [0.6, 0.4] in the engine's order. A
            // wrong name with the right count throws at the dictionary lookup.
            if (fractions.Count != compounds.Length) throw new ArgumentException("List all selected compounds for " + Tag(obj));
            double[] values = new double[compounds.Length]; for (int i = 0; i < compounds.Length; i++) values[i] = System.Convert.ToDouble(fractions[compounds[i]], CultureInfo.InvariantCulture);
            Call(obj, "SetOverallComposition", values);
        }
        var names = new HashSet<string>(); foreach (object parameterObject in Parameters(obj)) names.Add(Text(Map(parameterObject)["name"]));
        foreach (var parameter in Map(Value(spec, "parameters", Dict())))
        {
            // Only names reported by Parameters may be set, so this path cannot write arbitrary
            // properties.
            if (!names.Contains(parameter.Key)) throw new ArgumentException("Inspect before setting model parameter: " + parameter.Key);
            PropertyInfo property = Property(obj, parameter.Key); property.SetValue(obj, ConvertArg(parameter.Value, property.PropertyType), null);
        }
        var writable = PropertyIds(obj, "RW"); writable.UnionWith(PropertyIds(obj, "WR"));
        // A native property must be in the RW or WR id set, and the engine's SetPropertyValue must
        // return true; otherwise the spec fails.
        foreach (var property in Map(Value(spec, "properties", Dict()))) { if (!writable.Contains(property.Key)) throw new ArgumentException("Unknown/read-only DWSIM property: " + property.Key); if (!System.Convert.ToBoolean(Call(obj, "SetPropertyValue", property.Key, property.Value))) throw new ArgumentException("DWSIM rejected property " + property.Key); }
    }
    /// <summary>
    /// Refuses any type outside Creatable before asking the flowsheet to add the object at x, y
    /// with the given tag.
    /// </summary>
    private static object AddObject(object sim, string type, int x, int y, string tag)
    {
        if (Array.IndexOf(Creatable, type) < 0) throw new ArgumentException("Unsupported creation ObjectType: " + type);
        return Call(sim, "AddObject", type, x, y, tag);
    }
    /// <summary>
    /// Collects attached links from each object's input, output and energy connectors as source and
    /// target tags with port indexes. A link is reached from both of its ends, so entries are
    /// deduplicated on "source|target"; only the first link found between a given source and target
    /// is reported, and links with an empty tag at either end are dropped.
    /// </summary>
    private static List<object> Connections(object sim)
    {
        var result = new List<object>();
        var seen = new HashSet<string>();
        foreach (DictionaryEntry item in Objects(sim))
        {
            var graphic = Get(item.Value, "GraphicObject");
            var connectors = new List<object>();
            foreach (string name in new[] { "InputConnectors", "OutputConnectors" }) if (Get(graphic, name) is IEnumerable) foreach (object connector in (IEnumerable)Get(graphic, name)) connectors.Add(connector);
            connectors.Add(Get(graphic, "EnergyConnector"));
            foreach (object connector in connectors)
            {
                // object.Equals is used so that a missing IsAttached member, read as null, counts
                // as not attached.
                if (connector == null || !object.Equals(Get(connector, "IsAttached"), true)) continue;
                object link = Get(connector, "AttachedConnector");
                string source = Text(Get(Get(link, "AttachedFrom"), "Tag"));
                string target = Text(Get(Get(link, "AttachedTo"), "Tag"));
                string key = source + "|" + target;
                if (source == "" || target == "" || !seen.Add(key)) continue;
                result.Add(Dict("source", source, "target", target, "source_port", Get(link, "AttachedFromConnectorIndex"), "target_port", Get(link, "AttachedToConnectorIndex")));
            }
        }
        return result;
    }
    /// <summary>
    /// Computes the value reported as net_energy_input_kw. Pass-through types give 0; heater, pump
    /// and compressor duties are taken as they are; cooler and expander duties and the heat
    /// exchanger loss are negated. Columns give reboiler minus condenser duty, so 500 and 450 yield
    /// 50. Vessels and types whose name starts with Reactor give DeltaQ, and any other type gives
    /// null.
    /// </summary>
    private static object NetEnergy(object obj)
    {
        string type = obj.GetType().Name;
        if (Array.IndexOf(new[] { "Mixer", "Splitter", "Valve", "Recycle", "Tank" }, type) >= 0) return 0.0;
        if (type == "ComponentSeparator") { object value = Get(obj, "EnergyImb"); return value == null ? null : (object)-System.Convert.ToDouble(value); }
        if (type == "HeatExchanger") return -System.Convert.ToDouble(Get(obj, "HeatLoss"));
        if (type == "Heater" || type == "Pump" || type == "Compressor") return Get(obj, "HeatDuty");
        if (type == "Cooler" || type == "Expander") { object value = Get(obj, "HeatDuty"); return value == null ? null : (object)-System.Convert.ToDouble(value); }
        if (type == "DistillationColumn") return System.Convert.ToDouble(Get(obj, "ReboilerDuty")) - System.Convert.ToDouble(Get(obj, "CondenserDuty"));
        if (type == "ShortcutColumn") return System.Convert.ToDouble(Get(obj, "m_Qb")) - System.Convert.ToDouble(Get(obj, "m_Qc"));
        if (type == "Vessel" || type.StartsWith("Reactor")) return Get(obj, "DeltaQ");
        return null;
    }
    /// <summary>
    /// Builds a new flowsheet from a model: compounds, the default package named by
    /// property_package, extra packages, reactions, then objects with their basic specs, then
    /// connections, and finally a second pass applying structured specs.
    /// </summary>
    private static void Build(object sim, Dictionary<string, object> model)
    {
        foreach (object compound in (IEnumerable)model["compounds"]) Call(sim, "AddCompound", Text(compound));
        object package = Call(sim, "CreateAndAddPropertyPackage", Text(model["property_package"]));
        // A null package means the name was not recognised; building stops before any object is
        // added.
        if (package == null) throw new ArgumentException("Property package not available");
        ConfigurePackages(sim, (IEnumerable)Value(model, "property_packages", new object[0]));
        ConfigureReactions(sim, model);
        foreach (object value in (IEnumerable)model["objects"])
        {
            Dictionary<string, object> spec = Map(value);
            object obj = AddObject(sim, Text(spec["type"]), System.Convert.ToInt32(spec["x"]), System.Convert.ToInt32(spec["y"]), Text(spec["tag"]));
            // The default package is assigned before Apply, so a spec's own property_package
            // replaces it.
            PropertyInfo property = Property(obj, "PropertyPackage");
            if (property != null && property.CanWrite) property.SetValue(obj, package, null);
            Apply(sim, obj, spec);
        }
        foreach (object value in (IEnumerable)model["connections"])
        {
            Dictionary<string, object> link = Map(value);
            // ColumnConnection handles feeds, distillate and bottoms of column-mode objects; other
            // links go through ConnectObjects with the given ports. Any failure is rethrown with
            // the link written as source[port] -> target[port].
            try { if (ColumnConnection(sim, model, link)) continue; Call(sim, "ConnectObjects", Get(Find(sim, Text(link["source"])), "GraphicObject"), Get(Find(sim, Text(link["target"])), "GraphicObject"), link["source_port"], link["target_port"]); }
            catch (Exception error) { throw new ArgumentException("Connection " + Text(link["source"]) + "[" + Text(link["source_port"]) + "] -> " + Text(link["target"]) + "[" + Text(link["target_port"]) + "]: " + error.GetBaseException().Message); }
        }
        // Second pass: every object now exists and is connected, so a column spec can refer to
        // feed streams listed after the column in the model.
        foreach (object value in (IEnumerable)model["objects"])
        { Dictionary<string, object> spec = Map(value); Advanced(sim, Find(sim, Text(spec["tag"])), spec); }
    }
    /// <summary>
    /// Reads results into serializer-ready dictionaries. A result read (inspect false) covers every
    /// object and validates each material stream, adding failures to result_errors. An inspect read
    /// keeps only the selected tags or names when a selection is given, and its records also carry
    /// parameters, ports and energy connector state.
    /// </summary>
    private static Dictionary<string, object> Read(object sim, bool inspect, HashSet<string> selected)
    {
        var streams = new List<object>(); var units = new List<object>(); var energyStreams = new List<object>(); var objects = new List<object>(); var packages = new List<object>(); var errors = new List<string>();
        foreach (DictionaryEntry item in Objects(sim))
        {
            // The selection filter applies only to inspect reads with a non-empty selection;
            // either the tag or the Name may be selected.
            object obj = item.Value; string type = obj.GetType().Name; if (inspect && selected.Count > 0 && !selected.Contains(Tag(obj)) && !selected.Contains(Text(Get(obj, "Name")))) continue;
            var record = Dict("tag", Tag(obj), "name", Text(Get(obj, "Name")), "type", type, "calculated", Get(Get(obj, "GraphicObject"), "Calculated"), "error", Text(Get(obj, "ErrorMessage")));
            record["property_package_id"] = Text(Get(Get(obj, "PropertyPackage"), "UniqueID"));
            if (type == "MaterialStream")
            {
                // Each getter goes through Optional, so a value the engine cannot produce is
                // stored as null.
                record["temperature_k"] = Optional(obj, "GetTemperature"); record["pressure_pa"] = Optional(obj, "GetPressure"); record["mass_flow_kg_s"] = Optional(obj, "GetMassFlow"); record["compounds"] = Optional(obj, "GetCompoundNames"); record["mole_fractions"] = Optional(obj, "GetOverallComposition"); record["molar_flow_mol_s"] = Optional(obj, "GetMolarFlow"); record["specific_enthalpy_kj_kg"] = Optional(obj, "GetMassEnthalpy");
                // kJ/kg times kg/s gives kW: 100 kJ/kg at 2 kg/s is 200 kW.
                if (record["specific_enthalpy_kj_kg"] != null && record["mass_flow_kg_s"] != null) record["enthalpy_flow_kw"] = System.Convert.ToDouble(record["specific_enthalpy_kj_kg"]) * System.Convert.ToDouble(record["mass_flow_kg_s"]);
                var componentFlows = Dict(); var elementFlows = Dict(); var molarMasses = Dict(); double formation = 0; bool complete = true; bool elementsComplete = true;
                foreach (string compound in (string[])record["compounds"])
                {
                    double flow = System.Convert.ToDouble(Call(obj, "GetCompoundMassFlow", compound)); componentFlows[compound] = flow;
                    // Compound constants come from the flowsheet's selected compounds, keyed by
                    // the same names the stream returns.
                    object data = ((IDictionary)Get(sim, "SelectedCompounds"))[compound];
                    double molarMass = System.Convert.ToDouble(Get(data, "Molar_Weight")); molarMasses[compound] = molarMass;
                    IDictionary elements = Get(data, "Elements") as IDictionary;
                    if (elements == null || elements.Count == 0) elementsComplete = false;
                    if (elements != null)
                    {
                        foreach (DictionaryEntry entry in elements)
                        {
                            string element = Text(entry.Key);
                            // Element molar flow is mass flow / molar weight * 1000 * atoms per
                            // molecule: 0.018 kg/s of an 18 g/mol compound with 2 H atoms adds 2
                            // mol/s of H. Flows of one element from several compounds accumulate.
                            elementFlows[element] = (elementFlows.ContainsKey(element) ? System.Convert.ToDouble(elementFlows[element]) : 0.0) + flow / molarMass * 1000 * System.Convert.ToDouble(entry.Value);
                        }
                    }
                    // One compound without formation data marks the sum incomplete, so
                    // total_enthalpy_flow_kw is then omitted rather than reported partially.
                    object value = Get(data, "IG_Enthalpy_of_Formation_25C"); if (value == null) complete = false; else formation += flow * System.Convert.ToDouble(value);
                }
                record["component_mass_flows_kg_s"] = componentFlows; record["molecular_weights_g_mol"] = molarMasses; record["element_flows_mol_s"] = elementFlows; record["element_data_complete"] = elementsComplete;
                // The total adds the formation sum to the enthalpy flow, only when every compound
                // had data and an enthalpy flow exists.
                if (complete && record.ContainsKey("enthalpy_flow_kw")) record["total_enthalpy_flow_kw"] = System.Convert.ToDouble(record["enthalpy_flow_kw"]) + formation;
                if (!inspect)
                {
                    bool valid = true;
                    double massFlow = record["mass_flow_kg_s"] == null ? double.NaN : System.Convert.ToDouble(record["mass_flow_kg_s"]);
                    // A stream with exactly zero mass flow counts as empty: its temperature,
                    // pressure and fraction sum are not checked, but the flow itself and each
                    // fraction still are.
                    bool empty = massFlow == 0;
                    foreach (string key in new[] { "temperature_k", "pressure_pa", "mass_flow_kg_s" })
                    {
                        if (empty && key != "mass_flow_kg_s") continue;
                        double value = record[key] == null ? double.NaN : System.Convert.ToDouble(record[key]);
                        // Null or non-finite values fail; mass flow may be zero but not negative,
                        // while temperature and pressure must be strictly positive.
                        if (double.IsNaN(value) || double.IsInfinity(value) || (key == "mass_flow_kg_s" ? value < 0 : value <= 0)) valid = false;
                    }
                    double[] fractions = record["mole_fractions"] as double[]; string[] compounds = record["compounds"] as string[]; double sum = 0;
                    if (fractions == null || compounds == null || fractions.Length != compounds.Length || fractions.Length == 0) valid = false;
                    else
                    {
                        // Each fraction must lie within [-1e-10, 1 + 1e-10]. For a non-empty
                        // stream the sum must also be within 1e-6 of 1, so 0.6 + 0.3999999 passes
                        // while 0.6 + 0.39 fails.
                        foreach (double fraction in fractions) { if (double.IsNaN(fraction) || double.IsInfinity(fraction) || fraction < -1e-10 || fraction > 1.0000000001) valid = false; sum += fraction; }
                    }
                    if (!empty && Math.Abs(sum - 1) > 1e-6) valid = false;
                    if (!valid) errors.Add("Incomplete or invalid material stream result: " + Tag(obj));
                }
                streams.Add(record);
            }
            else if (type == "EnergyStream") { record["energy_flow_kw"] = Get(obj, "EnergyFlow"); energyStreams.Add(record); }
            else
            {
                // Only the properties list is limited to result reads; net energy, the reactive
                // flag, settings and diagnostics are recorded for every unit in both modes.
                // Reactive means the type name starts with Reactor.
                if (!inspect) record["properties"] = Properties(sim, obj); record["net_energy_input_kw"] = NetEnergy(obj); record["reactive"] = type.StartsWith("Reactor"); record["settings"] = Settings(obj); record["diagnostics"] = Diagnostics(obj); units.Add(record);
            }
            // An inspect read fetches the full property list only for an explicit selection;
            // without one it still returns parameters, settings, diagnostics, ports and energy
            // connector state for every object.
            if (inspect) { if (selected.Count > 0) record["properties"] = Properties(sim, obj); record["parameters"] = Parameters(obj); record["settings"] = Settings(obj); record["diagnostics"] = Diagnostics(obj); record["input_ports"] = Ports(obj, "InputConnectors"); record["output_ports"] = Ports(obj, "OutputConnectors"); object energy = Get(Get(obj, "GraphicObject"), "EnergyConnector"); record["energy_connector"] = energy == null ? null : Dict("attached", Get(energy, "IsAttached"), "type", Text(Get(energy, "Type"))); }
            objects.Add(record);
        }
        // Every property package is listed with its dictionary key, tag, name, type and the binary
        // interaction table built by Interactions.
        foreach (DictionaryEntry item in (IDictionary)Get(sim, "PropertyPackages")) packages.Add(Dict("id", Text(item.Key), "key", Text(Get(item.Value, "Tag")), "name", Text(Get(item.Value, "ComponentName")), "type", item.Value.GetType().Name, "interactions", Interactions(sim, item.Value)));
        // energy_streams is filled only for result reads and objects only for inspect reads; the
        // stream and unit counts count the records kept.
        return Dict("solved", System.Convert.ToBoolean(Get(sim, "Solved")), "error", Text(Get(sim, "ErrorMessage")), "stream_count", streams.Count, "unit_count", units.Count, "streams", streams, "unit_operations", units, "energy_streams", inspect ? null : energyStreams, "objects", inspect ? objects : null, "property_packages", packages, "result_errors", errors, "total_objects", Objects(sim).Count);
    }
    /// <summary>
    /// Turns engine values into data the serializer accepts: NaN and infinities become null,
    /// dictionaries become string-keyed dictionaries, enums become names and other sequences become
    /// lists, recursively. Strings are tested before IEnumerable so they are not split into
    /// characters, and dictionaries before sequences so they keep their keys.
    /// </summary>
    private static object Sanitize(object value)
    {
        if (value == null || value is string || value is bool) return value;
        if (value is double && (double.IsNaN((double)value) || double.IsInfinity((double)value))) return null;
        if (value is IDictionary)
        {
            var result = Dict();
            foreach (DictionaryEntry item in (IDictionary)value) result[Text(item.Key)] = Sanitize(item.Value);
            return result;
        }
        if (value is IEnumerable)
        {
            var result = new List<object>(); foreach (object item in (IEnumerable)value) result.Add(Sanitize(item)); return result;
        }
        if (value.GetType().IsEnum) return value.ToString();
        return value;
    }
    /// <summary>
    /// Entry point taking the request file, result file and install folder. Any exception after the
    /// argument check is written to stderr and reported in the result file as solved false with the
    /// innermost exception text.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Standard output is redirected to the error stream, so anything the engine prints ends up
        // with the diagnostics and results travel only through the result file.
        Console.SetOut(Console.Error);
        // Exit code 2 means wrong arguments, 1 an error recorded in the result file, 0 success.
        if (args.Length != 3) { Console.Error.WriteLine("usage: DwsimRunner request.json result.json DWSIM_HOME"); return 2; }
        // The output path is made absolute before the working directory moves to the install
        // folder, so a relative result path still resolves against the caller's directory; the
        // request path is resolved first for the same reason.
        string output = Path.GetFullPath(args[1]);
        try
        {
            string requestPath = Path.GetFullPath(args[0]);
            // Working directory and resolver are set before the automation assembly loads, so its
            // dependencies in the install folder and subfolders can be found.
            Home = Path.GetFullPath(args[2]); Directory.SetCurrentDirectory(Home); AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            var request = Map(Json.DeserializeObject(File.ReadAllText(requestPath, Encoding.UTF8)));
            string action = Text(request["action"]);
            Type type = Assembly.LoadFrom(Path.Combine(Home, "DWSIM.Automation.dll")).GetType("DWSIM.Automation.Automation3");
            object automation = Activator.CreateInstance(type);
            // create, catalog, and check with a model start from an empty flowsheet; every other
            // action, including check without a model, loads flowsheet_path.
            object sim = action == "create" || action == "catalog" || (action == "check" && Value(request, "model", null) != null) ? Call(automation, "CreateFlowsheet") : Call(automation, "LoadFlowsheet", Text(request["flowsheet_path"]));
            Dictionary<string, object> result;
            // catalog lists available compounds with CAS number and formula, the package names and
            // the creatable types, and skips all building and calculation.
            if (action == "catalog")
            {
                var compounds = new List<object>();
                IDictionary values = (IDictionary)Get(sim, "AvailableCompounds");
                foreach (DictionaryEntry item in values) compounds.Add(Dict("name", Text(item.Key), "cas", Text(Get(item.Value, "CAS_Number")), "formula", Text(Get(item.Value, "Formula"))));
                result = Dict("compounds", compounds, "property_packages", Call(sim, "GetAvailablePropertyPackages"), "object_types", Creatable);
            }
            else
            {
                if (action == "create" || (action == "check" && Value(request, "model", null) != null)) Build(sim, Map(request["model"]));
                // Request-level packages are applied after building, so they can add or adjust
                // packages on a loaded flowsheet as well.
                ConfigurePackages(sim, (IEnumerable)Value(request, "property_packages", new object[0]));
                var initialization = new List<object>();
                // Each initialization stage is a list of specs applied together, after which the
                // flowsheet is calculated and a full snapshot with that stage's solver errors and
                // connections is kept; the next stage starts from the state this calculation left.
                foreach (object stage in (IEnumerable)Value(request, "initialization", new object[0]))
                {
                    foreach (object value in (IEnumerable)stage) { Dictionary<string, object> spec = Map(value); object obj = Find(sim, Text(spec["tag"])); Apply(sim, obj, spec); Advanced(sim, obj, spec); }
                    var stageErrors = new List<string>();
                    // CalculateFlowsheet2 returns its errors as a sequence, and each is reduced to
                    // its innermost message; an exception raised through reflection is caught and
                    // recorded as a stage error instead of aborting the run.
                    try { IEnumerable errors = Call(automation, "CalculateFlowsheet2", sim) as IEnumerable; if (errors != null) foreach (object error in errors) stageErrors.Add(error is Exception ? ((Exception)error).GetBaseException().Message : Text(error)); }
                    catch (TargetInvocationException error) { stageErrors.Add(error.GetBaseException().Message); }
                    var snapshot = Read(sim, false, new HashSet<string>()); snapshot["solver_errors"] = stageErrors; snapshot["connections"] = Connections(sim); initialization.Add(snapshot);
                }
                // Updates are applied after all initialization stages and before the final
                // calculation.
                foreach (object value in (IEnumerable)Value(request, "updates", new object[0])) { Dictionary<string, object> spec = Map(value); object obj = Find(sim, Text(spec["tag"])); Apply(sim, obj, spec); Advanced(sim, obj, spec); }
                var calculationErrors = new List<string>();
                // For actions other than inspect and check the flowsheet is saved to save_path,
                // then calculated; it is saved again after results are read.
                if (action != "inspect" && action != "check") { Call(automation, "SaveFlowsheet", sim, Text(request["save_path"]), true); try { IEnumerable errors = Call(automation, "CalculateFlowsheet2", sim) as IEnumerable; if (errors != null) foreach (object error in errors) calculationErrors.Add(error is Exception ? ((Exception)error).GetBaseException().Message : Text(error)); } catch (TargetInvocationException error) { calculationErrors.Add(error.GetBaseException().Message); } }
                // Every requested tag must resolve through Find, so an unknown or ambiguous tag
                // fails the request before anything is read.
                var selected = new HashSet<string>(); foreach (object requested in (IEnumerable)Value(request, "object_tags", new object[0])) { Find(sim, Text(requested)); selected.Add(Text(requested)); }
                result = Read(sim, action == "inspect" || action == "check", selected); result["solver_errors"] = calculationErrors; result["connections"] = Connections(sim);
                result["initialization"] = initialization;
                result["configuration_metadata"] = ConfigurationMetadata(sim);
                result["reactions"] = ReactionData(sim);
                // inspect and check drop the stream and unit lists, leaving the per-object
                // records.
                if (action == "inspect" || action == "check") { result["streams"] = null; result["unit_operations"] = null; }
                // Any error from the final calculation overrides the flowsheet's own solved flag.
                if (calculationErrors.Count > 0) result["solved"] = false;
                if (action != "inspect" && action != "check") { string saveAs = Text(request["save_path"]); Call(automation, "SaveFlowsheet", sim, saveAs, true); result["saved_flowsheet"] = saveAs; }
            }
            // Fields shared by all actions: the engine name, the file version of the install's
            // executable, the action, and a fixed table of the units used in reported values.
            result["engine"] = "DWSIM"; result["version"] = FileVersionInfo.GetVersionInfo(Path.Combine(Home, "DWSIM.exe")).FileVersion; result["action"] = action; result["units"] = Dict("temperature", "K", "pressure", "Pa", "mass_flow", "kg/s", "energy_flow", "kW", "composition", "mole fraction");
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(output, Json.Serialize(Sanitize(result)), new UTF8Encoding(false)); return 0;
        }
        catch (Exception error) { string message = error.GetBaseException().ToString(); Console.Error.WriteLine(message); File.WriteAllText(output, Json.Serialize(Dict("solved", false, "error", message)), new UTF8Encoding(false)); return 1; }
    }
    /// <summary>
    /// Writes a member by name: a writable property found through Property, otherwise a public
    /// instance field, each with the value converted by ConvertArg; anything else throws naming the
    /// type and member.
    /// </summary>
    private static void Set(object obj, string name, object value)
    {
        PropertyInfo property = Property(obj, name);
        if (property != null && property.CanWrite) { property.SetValue(obj, ConvertArg(value, property.PropertyType), null); return; }
        FieldInfo field = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance); if (field != null) { field.SetValue(obj, ConvertArg(value, field.FieldType)); return; }
        throw new ArgumentException("Unsupported native member " + obj.GetType().Name + "." + name);
    }
    /// <summary>
    /// Snapshot of an object's simple values: readable, non-indexed properties of primitive, enum
    /// or string type, with enums as names and failing getters skipped, plus public fields of
    /// primitive or string type. Null gives an empty dictionary. ConfigurePackages also uses it to
    /// decide which interaction members are numeric.
    /// </summary>
    private static Dictionary<string, object> Scalars(object obj)
    {
        var result = Dict(); if (obj == null) return result;
        foreach (PropertyInfo property in obj.GetType().GetProperties()) if (property.GetIndexParameters().Length == 0 && property.CanRead) { try { Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType; if (type.IsPrimitive || type.IsEnum || type == typeof(string)) result[property.Name] = type.IsEnum ? Text(property.GetValue(obj, null)) : property.GetValue(obj, null); } catch { } }
        foreach (FieldInfo field in obj.GetType().GetFields()) if (field.FieldType.IsPrimitive || field.FieldType == typeof(string)) result[field.Name] = field.GetValue(obj);
        return result;
    }
    /// <summary>
    /// Finds a package by dictionary key, Tag or UniqueID, taking the first match in enumeration
    /// order; no match throws, which ConfigurePackages catches in order to create the package.
    /// </summary>
    private static object Package(object sim, string id)
    {
        foreach (DictionaryEntry item in (IDictionary)Get(sim, "PropertyPackages")) if (Text(item.Key) == id || Text(Get(item.Value, "Tag")) == id || Text(Get(item.Value, "UniqueID")) == id) return item.Value;
        throw new ArgumentException("Unknown property package key: " + id);
    }
    /// <summary>
    /// Flowsheet-level extra properties, used to persist package configuration between runs.
    /// </summary>
    private static IDictionary<string, object> Metadata(object sim) { return (IDictionary<string, object>)Get(sim, "ExtraProperties"); }
    /// <summary>
    /// Returns the stored configuration parsed back into a dictionary keyed by package key, or an
    /// empty dictionary when nothing has been stored yet.
    /// </summary>
    private static object ConfigurationMetadata(object sim)
    {
        object value;
        return Metadata(sim).TryGetValue("ChemELLM_configuration", out value) ? Json.DeserializeObject(Text(value)) : Dict();
    }
    /// <summary>
    /// Picks the member holding interaction parameters: m_pr for PR, m_srk for SRK, and m_uni for
    /// any other name, which ModelName only produces for NRTL and UNIQUAC.
    /// </summary>
    private static object InteractionModel(object pp, string name) { return Get(pp, name == "PR" ? "m_pr" : (name == "SRK" ? "m_srk" : "m_uni")); }
    /// <summary>
    /// Finds the binary parameter object for the ordered pair (a, b), where a's key is the outer
    /// key and b's the inner one. Both sides are tried by compound name and by CAS number, so data
    /// keyed either way is found. With create, a missing entry is added, keyed by CAS numbers for
    /// PR and SRK and by names otherwise, instantiating each dictionary's own value type. Null
    /// means the model has no parameter table.
    /// </summary>
    private static object PairData(object sim, object pp, string model, string a, string b, bool create)
    {
        object interactionModel = InteractionModel(pp, model);
        IDictionary data = Get(interactionModel, "InteractionParameters") as IDictionary;
        if (data == null) return null;
        IDictionary compounds = (IDictionary)Get(sim, "SelectedCompounds");
        string[] first = new[] { a, Text(Get(compounds[a], "CAS_Number")) };
        string[] second = new[] { b, Text(Get(compounds[b], "CAS_Number")) };
        // Tries name/name, name/CAS, CAS/name, then CAS/CAS; an outer hit without the inner key
        // moves on to the next combination.
        foreach (string x in first) foreach (string y in second) if (data.Contains(x)) { IDictionary inner = (IDictionary)data[x]; if (inner.Contains(y)) return inner[y]; }
        if (!create) return null;
        string leftName = a, rightName = b;
        if (model == "PR" || model == "SRK") { leftName = first[1]; rightName = second[1]; }
        if (!data.Contains(leftName)) data[leftName] = Activator.CreateInstance(data.GetType().GetGenericArguments()[1]);
        IDictionary leftData = (IDictionary)data[leftName]; object created = Activator.CreateInstance(leftData.GetType().GetGenericArguments()[1]); leftData[rightName] = created; return created;
    }
    /// <summary>
    /// Applies package specs. A package found by key is reused, provided its model matches;
    /// otherwise one of the named model is created and tagged with the key. Requested interaction
    /// parameters are then written, and each spec is stored under its key in the persisted
    /// configuration, replacing any earlier spec for that key.
    /// </summary>
    private static void ConfigurePackages(object sim, IEnumerable specs)
    {
        var metadata = Map(ConfigurationMetadata(sim));
        foreach (object value in specs)
        {
            var spec = Map(value); string key = Text(spec["key"]); object package = null;
            // A missing key is expected here; only the ArgumentException from Package is
            // swallowed.
            try { package = Package(sim, key); } catch (ArgumentException) { }
            // Tagging the new package with the key lets later lookups by that key find it.
            if (package == null) { package = Call(sim, "CreateAndAddPropertyPackage", Text(spec["name"])); Set(package, "Tag", key); }
            else if (Text(Get(package, "ComponentName")) != Text(spec["name"])) throw new ArgumentException("Existing package key has a different model: " + key);
            foreach (object requested in (IEnumerable)Value(spec, "interactions", new object[0]))
            {
                var pair = Map(requested); string a = Text(pair["compound1"]), b = Text(pair["compound2"]), model = Text(pair["model"]);
                if (ModelName(package) != model) throw new ArgumentException("Interaction model does not match property package: " + key);
                // When data exists only for (b, a), writing (a, b) would create a second, separate
                // entry, so the request must use the orientation Interactions reports.
                if (PairData(sim, package, model, a, b, false) == null && PairData(sim, package, model, b, a, false) != null) throw new ArgumentException("Use the compound orientation returned by inspect for " + b + " / " + a);
                object data = PairData(sim, package, model, a, b, true); if (data == null) throw new ArgumentException("Unsupported interaction model: " + model);
                // Only members already on the parameter object that currently hold a double may be
                // set, which limits requests to the numeric coefficients Interactions lists.
                foreach (var property in Map(pair["parameters"])) { if (!Scalars(data).ContainsKey(property.Key) || !(Scalars(data)[property.Key] is double)) throw new ArgumentException("Inspect numeric interaction member before setting: " + property.Key); Set(data, property.Key, property.Value); }
            }
            metadata[key] = spec;
        }
        // The whole configuration is re-serialized into the flowsheet, so Interactions and later
        // runs see it.
        Metadata(sim)["ChemELLM_configuration"] = Json.Serialize(metadata);
    }
    /// <summary>
    /// Creates reactions after checking them against compound data, then reaction sets. For each
    /// element the sum of coefficient times atoms must vanish, and the sum of coefficient times
    /// molar weight must stay within 0.02. For 2 H2 + O2 -&gt; 2 H2O with coefficients -2, -1 and
    /// 2, H gives -4 + 4 = 0 and O gives -2 + 2 = 0. With weights of about 2.016, 31.999 and 18.015
    /// the mass sum is -0.001, so the reaction passes.
    /// </summary>
    private static void ConfigureReactions(object sim, Dictionary<string, object> model)
    {
        foreach (object value in (IEnumerable)Value(model, "reactions", new object[0]))
        {
            var spec = Map(value);
            var stoichiometry = new Dictionary<string, double>();
            var elements = new Dictionary<string, double>();
            double molecularMass = 0; bool elementsComplete = true;
            foreach (var coefficient in Map(spec["stoichiometry"]))
            {
                double coefficientValue = System.Convert.ToDouble(coefficient.Value); stoichiometry[coefficient.Key] = coefficientValue;
                object compound = ((IDictionary)Get(sim, "SelectedCompounds"))[coefficient.Key];
                // Coefficients are keyed by compound names that must be selected in the flowsheet.
                if (compound == null) throw new ArgumentException("Reaction compound not selected: " + coefficient.Key);
                molecularMass += coefficientValue * System.Convert.ToDouble(Get(compound, "Molar_Weight"));
                IDictionary compoundElements = Get(compound, "Elements") as IDictionary;
                // A compound without element data makes the balance check impossible; the loop
                // only continues to collect the rest before the reaction is refused.
                if (compoundElements == null || compoundElements.Count == 0) { elementsComplete = false; continue; }
                foreach (DictionaryEntry item in compoundElements) { string element = Text(item.Key); elements[element] = (elements.ContainsKey(element) ? elements[element] : 0) + coefficientValue * System.Convert.ToDouble(item.Value); }
            }
            if (!elementsComplete) throw new ArgumentException("Element data missing: cannot validate reaction " + Text(spec["key"]));
            foreach (var element in elements) if (Math.Abs(element.Value) > 1e-8) throw new ArgumentException("Unbalanced reaction element " + element.Key + ": " + Text(spec["key"]));
            if (Math.Abs(molecularMass) > .02) throw new ArgumentException("Reaction molecular mass inconsistent: " + Text(spec["key"]));

            string key = Text(spec["key"]); object created;
            // Conversion reactions receive the fraction as a percentage string: 0.5 becomes "50".
            if (Text(spec["type"]) == "Conversion")
                created = Call(sim, "CreateConversionReaction", key, Text(spec["source"]), stoichiometry, Text(spec["base_compound"]), Text(spec["phase"]), Text(System.Convert.ToDouble(spec["conversion"]) * 100.0));
            else
            {
                // Equilibrium reactions are created with a fugacity basis in Pa, then given the
                // spec's K expression type; for Constant the fixed equilibrium value is written as
                // well.
                created = Call(sim, "CreateEquilibriumReaction", key, Text(spec["source"]), stoichiometry, Text(spec["base_compound"]), Text(spec["phase"]), "Fugacity", "Pa", 0.0, "");
                Set(created, "KExprType", spec["equilibrium"]);
                if (Text(spec["equilibrium"]) == "Constant") { Set(created, "KExprType", "Constant"); Set(created, "ConstantKeqValue", spec["equilibrium_constant"]); }
            }
            Set(created, "Tmin", spec["temperature_min_k"]); Set(created, "Tmax", spec["temperature_max_k"]);
            Call(sim, "AddReaction", created);
        }
        foreach (object value in (IEnumerable)Value(model, "reaction_sets", new object[0]))
        {
            // Reactions are looked up by key through GetReaction, so they must already exist, from
            // this model or the loaded flowsheet. They are added in listed order with a running
            // order index 0, 1, 2 and true as the flag argument.
            var spec = Map(value); object reactionSet = Call(sim, "CreateReactionSet", Text(spec["key"]), "ChemELLM explicit reaction set"); Call(sim, "AddReactionSet", reactionSet); int order = 0;
            foreach (object reactionRef in (IEnumerable)spec["reactions"]) { object reaction = Call(sim, "GetReaction", Text(reactionRef)); Call(sim, "AddReactionToSet", Text(Get(reaction, "ID")), Text(Get(reactionSet, "ID")), true, order++); }
        }
    }
    /// <summary>
    /// Classifies a package by its type name, checking NRTL, UNIQUAC, Soave (SRK) and PengRobinson
    /// (PR) in that order; an empty string means the package has no binary table that can be
    /// reported or configured.
    /// </summary>
    private static string ModelName(object pp)
    {
        string type = pp.GetType().Name;
        return type.Contains("NRTL") ? "NRTL" : type.Contains("UNIQUAC") ? "UNIQUAC" : type.Contains("Soave") ? "SRK" : type.Contains("PengRobinson") ? "PR" : "";
    }
    /// <summary>
    /// Reports one record per unordered compound pair, i &lt; j in selected-compound order. If data
    /// exists only in reverse orientation, the pair is reported reversed, which gives the
    /// orientation ConfigurePackages requires. Records carry the scalar parameters, an origin, the
    /// model's temperature form and coefficient units, and fixed notes.
    /// </summary>
    private static object Interactions(object sim, object pp)
    {
        var result = new List<object>(); var names = new List<string>();
        foreach (DictionaryEntry item in (IDictionary)Get(sim, "SelectedCompounds")) names.Add(Text(item.Key));
        string model = ModelName(pp); if (model == "") return result;
        for (int i = 0; i < names.Count; i++) for (int j = i + 1; j < names.Count; j++)
        {
            string a = names[i], b = names[j]; object data = PairData(sim, pp, model, a, b, false); if (data == null) { data = PairData(sim, pp, model, b, a, false); if (data != null) { a = names[j]; b = names[i]; } }
            var record = Dict("compound1", a, "compound2", b, "model", model, "parameters", data == null ? null : Scalars(data), "origin", data == null ? "missing_or_implicit_default" : "native_database_or_default", "source", data == null ? "" : Text(Get(data, "comment")), "conditions", "待核对", "temperature_form", model == "PR" || model == "SRK" ? "constant kij" : (model == "NRTL" ? "tau_ij = (Aij + Bij*T + Cij*T^2)/(1.98721*T)" : "tau_ij = exp((-Aij + Bij*T + Cij*T^2)/(1.98721*T))"), "coefficient_units", model == "PR" || model == "SRK" ? "kij dimensionless" : "T K; A cal/mol; B cal/(mol*K); C cal/(mol*K^2); alpha dimensionless (NRTL)", "note", "原生数据库/默认参数，来源和适用性需核对；零值不证明经过实验验证。");
            var metadata = Map(ConfigurationMetadata(sim)); object packageConfiguration;
            // A stored user configuration for this package with the same pair orientation marks
            // the pair user_specified and copies its source, conditions and notes.
            if (metadata.TryGetValue(Text(Get(pp, "Tag")), out packageConfiguration))
                foreach (object requested in (IEnumerable)Value(Map(packageConfiguration), "interactions", new object[0]))
                {
                    var pair = Map(requested);
                    if (Text(pair["compound1"]) == a && Text(pair["compound2"]) == b) { record["origin"] = "user_specified"; record["source"] = pair["source"]; record["conditions"] = pair["conditions"]; record["notes"] = pair["notes"]; }
                }
            result.Add(record);
        }
        return result;
    }
    /// <summary>
    /// Collects a unit's current settings for reporting: parameter values by name, column specs,
    /// stage pressures and efficiencies, internal material streams, splitter ratios, the shortcut
    /// column's m_ fields and the remembered structured spec. Members a type lacks read as null
    /// through Get, and their sections are skipped.
    /// </summary>
    private static object Settings(object obj)
    {
        var settings = Dict(); foreach (object item in Parameters(obj)) { var value = Map(item); settings[Text(value["name"])] = value["value"]; }
        IDictionary specs = Get(obj, "Specs") as IDictionary;
        if (specs != null) { var values = Dict(); foreach (DictionaryEntry spec in specs) values[Text(spec.Key)] = Scalars(spec.Value); settings["column_specs"] = values; }
        IList stages = Get(obj, "Stages") as IList; if (stages != null) { var values = new List<object>(); foreach (object stage in stages) values.Add(Dict("id", Get(stage, "ID"), "pressure_pa", Get(stage, "P"), "efficiency", Get(stage, "Efficiency"))); settings["stages"] = values; }
        IDictionary streams = Get(obj, "MaterialStreams") as IDictionary; if (streams != null) { var values = Dict(); foreach (DictionaryEntry stream in streams) values[Text(stream.Key)] = Scalars(stream.Value); settings["material_streams"] = values; }
        if (obj.GetType().Name == "Splitter") settings["ratios"] = Get(obj, "Ratios"); if (obj.GetType().Name == "ShortcutColumn") foreach (string name in new[] { "m_lightkey", "m_heavykey", "m_lightkeymolarfrac", "m_heavykeymolarfrac", "m_refluxratio", "m_condenserpressure", "m_boilerpressure", "m_N", "m_Nmin", "m_Rmin", "m_Qc", "m_Qb" }) settings[name] = Get(obj, name);
        object structured = ReadAnnotation(obj); if (structured != null) settings["structured_spec"] = structured; return settings;
    }
    /// <summary>
    /// Parses the JSON after the marker, returning null when the marker is absent or the text is
    /// not valid JSON.
    /// </summary>
    private static object ReadAnnotation(object obj)
    {
        string annotation = Text(Get(obj, "Annotation")); int offset = annotation.IndexOf(Prefix); if (offset < 0) return null;
        try { return Json.DeserializeObject(annotation.Substring(offset + Prefix.Length)); } catch { return null; }
    }
    /// <summary>
    /// Replaces any earlier remembered spec: text before the marker is kept and the new spec JSON
    /// is appended after a fresh marker, so the annotation holds at most one spec.
    /// </summary>
    private static void Remember(object obj, object spec)
    {
        string annotation = Text(Get(obj, "Annotation")); int offset = annotation.IndexOf(Prefix);
        if (offset >= 0) annotation = annotation.Substring(0, offset); Set(obj, "Annotation", annotation + Prefix + Json.Serialize(spec));
    }
    /// <summary>
    /// Reports the error message plus whichever listed solver members the object has with non-null
    /// values, so each unit type shows only its own diagnostics; ConvergenceParameters is flattened
    /// through Scalars.
    /// </summary>
    private static object Diagnostics(object obj)
    {
        var result = Dict("error", Text(Get(obj, "ErrorMessage")));
        foreach (string member in new[] { "Converged", "IterationsTaken", "IterationCount", "Errors", "MaximumIterations", "MaxIterations", "InternalLoopTolerance", "ExternalLoopTolerance", "ColumnSolverConvergenceReport", "ReactionExtents", "ComponentConversions", "DeltaQ", "DeltaT" })
            if (Get(obj, member) != null) result[member] = Get(obj, member);
        if (Get(obj, "ConvergenceParameters") != null) result["tolerances"] = Scalars(Get(obj, "ConvergenceParameters"));
        return result;
    }
    /// <summary>
    /// Lists every reaction in the flowsheet as its scalar members.
    /// </summary>
    private static object ReactionData(object sim)
    {
        var result = new List<object>();
        foreach (DictionaryEntry item in (IDictionary)Get(sim, "Reactions")) result.Add(Scalars(item.Value));
        return result;
    }
    /// <summary>
    /// Takes over links that touch column-mode objects from the model. A link into the column from
    /// a source listed in feed_stages becomes ConnectFeed at that stage, and a link from the column
    /// to distillate_stream or bottoms_stream becomes ConnectDistillate or ConnectBottoms. Returns
    /// true when handled, so Build skips ConnectObjects. Each column examined first has its stage
    /// count aligned with the spec.
    /// </summary>
    private static bool ColumnConnection(object sim, Dictionary<string, object> model, Dictionary<string, object> link)
    {
        foreach (object value in (IEnumerable)model["objects"])
        {
            var spec = Map(value); var column = Value(spec, "spec", null) as Dictionary<string, object>; if (column == null || Text(column["mode"]) != "column") continue;
            var configured = Map(column["column"]); string tag = Text(spec["tag"]); object obj = Find(sim, tag); int count = System.Convert.ToInt32(configured["stages"]);
            if (System.Convert.ToInt32(Get(obj, "NumberOfStages")) != count) Call(obj, "SetNumberOfStages", count);
            // Feed stages are 1-based in the spec and 0-based in the engine: stage 5 becomes index
            // 4.
            if (Text(link["target"]) == tag && Map(configured["feed_stages"]).ContainsKey(Text(link["source"]))) { Call(obj, "ConnectFeed", Find(sim, Text(link["source"])), System.Convert.ToInt32(Map(configured["feed_stages"])[Text(link["source"])]) - 1); return true; }
            if (Text(link["source"]) == tag && Text(link["target"]) == Text(configured["distillate_stream"])) { Call(obj, "ConnectDistillate", Find(sim, Text(link["target"]))); return true; }
            if (Text(link["source"]) == tag && Text(link["target"]) == Text(configured["bottoms_stream"])) { Call(obj, "ConnectBottoms", Find(sim, Text(link["target"]))); return true; }
        }
        return false;
    }
    /// <summary>
    /// Applies the structured part of a spec by mode, then remembers it in the annotation. Column
    /// mode sets stages, condenser type, iteration limits, tolerances, stage pressures and
    /// efficiency, feed stages and the condenser and reboiler specs. Shortcut sets keys, key
    /// fractions, reflux and one pressure for both ends. split_ratios replaces the ratios, recycle
    /// sets tolerances and reaction attaches a reaction set. Any other mode writes nothing but is
    /// still remembered.
    /// </summary>
    private static void Advanced(object sim, object obj, Dictionary<string, object> raw)
    {
        if (Value(raw, "spec", null) == null) return; var spec = Map(raw["spec"]); string mode = Text(spec["mode"]);
        if (mode == "column")
        {
            var column = Map(spec["column"]); int count = System.Convert.ToInt32(column["stages"]);
            if (System.Convert.ToInt32(Get(obj, "NumberOfStages")) != count) Call(obj, "SetNumberOfStages", count);
            Set(obj, "CondenserType", column["condenser"]); Call(obj, "CheckConnPos"); Set(obj, "MaxIterations", column["maximum_iterations"]); Set(obj, "InternalLoopTolerance", column["solver_tolerance"]); Set(obj, "ExternalLoopTolerance", column["external_tolerance"]);
            IList stages = (IList)Get(obj, "Stages"); double top = System.Convert.ToDouble(column["top_pressure_pa"]), bottom = System.Convert.ToDouble(column["bottom_pressure_pa"]);
            // Pressures are interpolated linearly from top to bottom: three stages between 100000
            // and 120000 Pa get 100000, 110000 and 120000 Pa. Every stage gets the same
            // efficiency.
            for (int i = 0; i < stages.Count; i++) { Set(stages[i], "P", top + (bottom - top) * i / (stages.Count - 1)); Set(stages[i], "Efficiency", column["stage_efficiency"]); }
            // The feed stage is set through the stream's Name, not its tag, with the 1-based stage
            // converted to 0-based.
            foreach (var feed in Map(column["feed_stages"])) Call(obj, "SetStreamFeedStage", Text(Get(Find(sim, feed.Key), "Name")), System.Convert.ToInt32(feed.Value) - 1);
            // Spec "C" takes condenser_spec and "R" takes reboiler_spec. When a component is
            // named, its index is its 0-based position in the selected-compound enumeration.
            IDictionary specs = (IDictionary)Get(obj, "Specs"); foreach (string key in new[] { "C", "R" }) { var value = Map(column[key == "C" ? "condenser_spec" : "reboiler_spec"]); object columnSpec = specs[key]; Set(columnSpec, "SType", value["type"]); Set(columnSpec, "SpecValue", value["value"]); Set(columnSpec, "SpecUnit", value["unit"]); if (Text(value["component"]) != "") { Set(columnSpec, "ComponentID", value["component"]); int index = 0; foreach (DictionaryEntry compound in (IDictionary)Get(sim, "SelectedCompounds")) { if (Text(compound.Key) == Text(value["component"])) break; index++; } Set(columnSpec, "ComponentIndex", index); } }
            Set(obj, "CreateSolverConvergengeReport", true);
        }
        // The same pressure_pa value is written to both condenser and reboiler pressure.
        if (mode == "shortcut") { Set(obj, "m_lightkey", spec["light_key"]); Set(obj, "m_heavykey", spec["heavy_key"]); Set(obj, "m_lightkeymolarfrac", spec["light_key_in_bottoms"]); Set(obj, "m_heavykeymolarfrac", spec["heavy_key_in_distillate"]); Set(obj, "m_refluxratio", spec["reflux_ratio"]); Set(obj, "m_condenserpressure", spec["pressure_pa"]); Set(obj, "m_boilerpressure", spec["pressure_pa"]); }
        // Ratios are cleared and refilled from the spec, then padded with zeros to at least three
        // entries: [0.7, 0.3] becomes [0.7, 0.3, 0.0].
        if (mode == "split_ratios") { IList ratios = (IList)Get(obj, "Ratios"); ratios.Clear(); foreach (object ratio in (IEnumerable)spec["ratios"]) ratios.Add(System.Convert.ToDouble(ratio)); while (ratios.Count < 3) ratios.Add(0.0); }
        // Only tolerances present in the spec are written, each to the member name paired with its
        // spec key.
        if (mode == "recycle") { object parameters = Get(obj, "ConvergenceParameters"); foreach (string[] pair in new[] { new[] { "temperature_tolerance_k", "Temperatura" }, new[] { "pressure_tolerance_pa", "Pressao" }, new[] { "mass_flow_tolerance_kg_s", "VazaoMassica" }, new[] { "composition_tolerance", "Composicao" } }) if (Value(spec, pair[0], null) != null) Set(parameters, pair[1], spec[pair[0]]); }
        // The reaction set may be named by dictionary key, Name or ID; with several matches the
        // last one found is used, and its ID is stored on the object.
        if (mode == "reaction") { string requested = Text(spec["reaction_set"]); object selected = null; foreach (DictionaryEntry set in (IDictionary)Get(sim, "ReactionSets")) if (Text(set.Key) == requested || Text(Get(set.Value, "Name")) == requested || Text(Get(set.Value, "ID")) == requested) selected = set.Value; if (selected == null) throw new ArgumentException("Reaction set not found: " + requested); Set(obj, "ReactionSetID", Get(selected, "ID")); }
        Remember(obj, spec);
    }
}
