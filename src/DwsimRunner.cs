/*
 * Reads a JSON request that names an action, loads the DWSIM automation assembly from the given
 * home folder, and either creates a new flowsheet or loads a saved one. The create action, and
 * check when a model is given, build compounds, property packages, reactions, objects and
 * connections from the model. Staged initialization specs, updates, a solve and saves follow. Read
 * then turns the live flowsheet into nested dictionaries. Layout actions read or compile graphic
 * positions and render PNG previews through the simulator's own drawing surface. Every access to
 * simulator objects goes through the reflection helpers Get, Set, Call and Property, and every
 * result passes through Sanitize before it is serialized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Linq;
using System.Xml.Linq;

/// JSON-transport adapter built against the installed DWSIM public API.
internal class DwsimRunner
{
    /// <summary>
    /// Key in the flowsheet's ExtraProperties under which layout metadata is kept as a JSON string;
    /// LayoutMetadata parses it, and ReadLayout uses its groups to tile extra previews.
    /// </summary>
    private const string LayoutKey = "ChemELLM_layout_v1";
    /// <summary>
    /// Name prefix for the frame and title graphics that ApplyNativeLayout builds for each group,
    /// e.g. group id "g1" yields names ending in "g1-frame" and "g1-title".
    /// </summary>
    private const string LayoutPrefix = "CHEMELLM-LAYOUT-";
    /// <summary>
    /// Whitelist checked by AddObject before any object is created; the catalog action also returns
    /// it unchanged as object_types.
    /// </summary>
    private static string[] Creatable = {
        "MaterialStream", "EnergyStream", "Mixer", "Splitter", "Heater", "Cooler",
        "Pump", "Compressor", "Expander", "Valve", "Vessel", "Tank", "HeatExchanger",
        "ShortcutColumn", "DistillationColumn", "AbsorptionColumn", "ReboiledAbsorber",
        "RefluxedAbsorber", "ComponentSeparator", "OT_Recycle",
        "RCT_Conversion", "RCT_Equilibrium"
    };
    /// <summary>
    /// Limit raised above the serializer's default so that large requests and results can be read
    /// and written.
    /// </summary>
    private static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 33554432 };
    /// <summary>
    /// Marker that separates free annotation text from the JSON spec written by Remember;
    /// ReadAnnotation and Apply both search for its first occurrence, and its leading newline puts
    /// the JSON after any user note.
    /// </summary>
    private const string Prefix = "\nChemELLM.spec:";
    /// <summary>
    /// Installation folder, set once in Main before the resolver is registered; Resolve, the
    /// version lookup and ApplyNativeLayout all build paths from it.
    /// </summary>
    private static string Home;
    /// <summary>
    /// Handles assemblies the runtime cannot find by probing the home folder and then its ThermoCS,
    /// Lib and extenders subfolders, in that order, for "&lt;simple name&gt;.dll"; the first file
    /// that exists is loaded, and null lets the load fail as usual.
    /// </summary>
    private static Assembly Resolve(object sender, ResolveEventArgs args)
    {
        foreach (string directory in new[] { Home, Path.Combine(Home, "ThermoCS"),
                                             Path.Combine(Home, "Lib"), Path.Combine(Home, "extenders") })
        {
            // AssemblyName drops version, culture and key token, so only the simple name forms the
            // file name.
            string path = Path.Combine(directory, new AssemblyName(args.Name).Name + ".dll");
            if (File.Exists(path)) return Assembly.LoadFrom(path);
        }
        return null;
    }
    /// <summary>
    /// Builds a dictionary from alternating key/value arguments, e.g. Dict("a", 1, "b", 2);
    /// arguments must come in pairs with string keys, and a repeated key keeps the later value.
    /// </summary>
    private static Dictionary<string, object> Dict(params object[] pairs)
    {
        var result = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]] = pairs[i + 1];
        return result;
    }
    /// <summary>
    /// Casts a deserialized JSON object; null passes through as null, and any other non-dictionary
    /// throws InvalidCastException.
    /// </summary>
    private static Dictionary<string, object> Map(object value) { return (Dictionary<string, object>)value; }
    /// <summary>
    /// Returns fallback only when the key is absent; a key present with JSON null yields null, so
    /// callers compare the result with null rather than testing for the key.
    /// </summary>
    private static object Value(Dictionary<string, object> dictionary, string key, object fallback)
    { object result; return dictionary.TryGetValue(key, out result) ? result : fallback; }
    /// <summary>
    /// Invariant-culture text form used for every tag, key and number that becomes a string; null
    /// gives "".
    /// </summary>
    private static string Text(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; }

    /// <summary>
    /// Walks from the runtime type up through its base types and asks each level only for
    /// properties it declares itself, so a name hidden by a derived declaration resolves to the
    /// most derived one instead of raising an ambiguous-match error.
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
    /// Reads a public instance property or, failing that, an instance field found up the hierarchy;
    /// a null object or an unknown member gives null, so chains such as Get(Get(obj,
    /// "GraphicObject"), "Tag") yield null instead of throwing.
    /// </summary>
    private static object Get(object obj, string name)
    {
        if (obj == null) return null;
        PropertyInfo property = Property(obj, name);
        if (property != null) return property.GetValue(obj, null);
        for (Type type = obj.GetType(); type != null; type = type.BaseType)
        {
            // NonPublic is included so that fields are found whatever their visibility, unlike
            // properties, which must be public.
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field != null) return field.GetValue(obj);
        }

        return null;
    }

    /// <summary>
    /// Converts a JSON-derived value to a parameter or property type: nullable types are unwrapped,
    /// values already of the type pass through, enums are parsed by name with case sensitivity, and
    /// everything else goes through Convert.ChangeType with invariant culture. Null stays null.
    /// </summary>
    private static object ConvertArg(object value, Type type)
    {
        if (value == null) return null;
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsInstanceOfType(value)) return value;
        if (type.IsEnum) return Enum.Parse(type, Text(value), false);
        // Rejects fractional numbers for int targets, e.g. 2.5 throws while 3.0 becomes 3;
        // ChangeType alone would round 2.5 without error. This throw also makes Call skip int
        // overloads for fractional arguments.
        if (type == typeof(int) && Convert.ToDouble(value) != Math.Truncate(Convert.ToDouble(value)))
            throw new ArgumentException("Integer parameter cannot be fractional");
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Invokes a public method by name, choosing among overloads with the same argument count. Each
    /// candidate converts every argument, and a candidate whose conversion throws is dropped. Among
    /// the rest, the one needing the fewest conversions (arguments not already instances of the
    /// parameter type) wins, and ties go to the first found. E.g. a double argument picks a double
    /// overload over an int one, which would cost one conversion.
    /// </summary>
    private static object Call(object obj, string name, params object[] args)
    {
        MethodInfo method = null;
        object[] values = null;
        int fewestConversions = int.MaxValue;
        // Numeric overload selection is order dependent; choose the
        // least-converting arity-compatible method, not the first one.
        foreach (MethodInfo candidate in obj.GetType().GetMethods())
        {
            // Only name and exact arity are matched, and optional parameters are not filled in, so
            // callers pass every argument, as in GetPropertyValue(id, null).
            if (candidate.Name != name || candidate.GetParameters().Length != args.Length) continue;

            object[] converted = new object[args.Length];
            bool convertible = true;
            int conversions = 0;
            for (int i = 0; i < args.Length; i++)
            {
                try
                {
                    Type parameterType = candidate.GetParameters()[i].ParameterType;
                    converted[i] = ConvertArg(args[i], parameterType);
                    // Null arguments never count as conversions, so they cannot favour one
                    // overload over another.
                    if (args[i] != null && !parameterType.IsInstanceOfType(args[i])) conversions++;
                }
                catch { convertible = false; break; }
            }

            // Strict less-than keeps the earliest candidate when conversion counts tie.
            if (convertible && conversions < fewestConversions)
            {
                method = candidate;
                values = converted;
                fewestConversions = conversions;
            }
        }

        // Exceptions from the target arrive wrapped in TargetInvocationException, which is why
        // messages elsewhere come from GetBaseException.
        if (method != null) return method.Invoke(obj, values);
        throw new MissingMethodException(obj.GetType().FullName, name);
    }

    /// <summary>
    /// Calls a parameterless method and turns any failure, including a missing method, into null;
    /// used for stream readings that may be unavailable.
    /// </summary>
    private static object Optional(object obj, string name)
    {
        try { return Call(obj, name); } catch { return null; }
    }

    /// <summary>
    /// Prefers CalculateFlowsheet4 when the automation object exposes it and otherwise uses
    /// CalculateFlowsheet2, passing only the flowsheet; callers treat the return value as an
    /// optional sequence of errors.
    /// </summary>
    private static object CalculateFlowsheet(object automation, object sim)
    {
        return Call(automation, automation.GetType().GetMethod("CalculateFlowsheet4") != null
            ? "CalculateFlowsheet4" : "CalculateFlowsheet2", sim);
    }

    /// <summary>
    /// Tag shown on the drawing, read through the object's GraphicObject; "" when either is
    /// missing.
    /// </summary>
    private static string Tag(object obj) { return Text(Get(Get(obj, "GraphicObject"), "Tag")); }
    private static IDictionary Objects(object sim) { return (IDictionary)Get(sim, "SimulationObjects"); }
    /// <summary>
    /// Looks an object up by graphic tag or internal Name. The whole collection is scanned, not
    /// just up to the first hit, so two different objects sharing a tag raise an ambiguity error;
    /// one object matching by both tag and name is not a conflict. No match throws.
    /// </summary>
    private static object Find(object sim, string tag)
    {
        object found = null;
        foreach (DictionaryEntry entry in Objects(sim))
        {
            if (Tag(entry.Value) == tag || Text(Get(entry.Value, "Name")) == tag)
            {
                if (found != null && found != entry.Value) throw new ArgumentException("Ambiguous object tag: " + tag);
                found = entry.Value;
            }
        }

        if (found == null) throw new ArgumentException("Object not found: " + tag);
        return found;
    }

    /// <summary>
    /// Lists editable model parameters: public, readable and writable, non-indexed properties
    /// declared in a namespace under "DWSIM.UnitOperations." whose type, with nullable unwrapped,
    /// is an enum, double, int or bool. Enum values are reported as names with all choices. A
    /// getter that throws just drops that property. Apply uses this same list as the whitelist for
    /// "parameters", so only names reported here can be set.
    /// </summary>
    private static List<object> Parameters(object obj)
    {
        List<object> result = new List<object>();
        foreach (PropertyInfo property in obj.GetType().GetProperties())
        {
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            string ns = property.DeclaringType.Namespace ?? "";
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0
                || !ns.StartsWith("DWSIM.UnitOperations.")
                || (!type.IsEnum && type != typeof(double) && type != typeof(int) && type != typeof(bool))) continue;
            try
            {
                result.Add(Dict("name", property.Name,
                                "value", type.IsEnum ? Text(property.GetValue(obj, null)) : property.GetValue(obj, null),
                                "type", type.Name,
                                "choices", type.IsEnum ? Enum.GetNames(type) : new string[0]));
            }
            catch { }
        }

        return result;
    }

    /// <summary>
    /// Collects the simulator's property ids for one listing kind as strings; duplicates collapse
    /// in the set.
    /// </summary>
    private static HashSet<string> PropertyIds(object obj, string kind)
    {
        HashSet<string> result = new HashSet<string>();
        foreach (object item in (IEnumerable)Call(obj, "GetProperties", kind)) result.Add(Text(item));
        return result;
    }

    /// <summary>
    /// Describes each property id of an object with its value, unit, description and whether it is
    /// writable. Writable ids are the union of the "RW" and "WR" listings. When the object's
    /// description only echoes the id, the flowsheet's translated string for that id is used
    /// instead. A failure on one id becomes an entry carrying the error message, so the rest of the
    /// list still appears.
    /// </summary>
    private static List<object> Properties(object sim, object obj)
    {
        List<object> result = new List<object>();
        HashSet<string> writable = PropertyIds(obj, "RW");
        writable.UnionWith(PropertyIds(obj, "WR"));
        foreach (string id in PropertyIds(obj, "ALL"))
        {
            try
            {
                string description = Text(Call(obj, "GetPropertyDescription", id));
                if (description == id)
                    description = Text(Call(sim, "GetTranslatedString", id));
                // GetPropertyValue and GetPropertyUnit get an explicit null second argument
                // because Call matches methods by exact argument count.
                result.Add(Dict("id", id, "value", Call(obj, "GetPropertyValue", id, null),
                                "unit", Call(obj, "GetPropertyUnit", id, null),
                                "description", description, "writable", writable.Contains(id)));
            }
            catch (Exception ex)
            {
                result.Add(Dict("id", id, "error", ex.GetBaseException().Message));
            }
        }

        return result;
    }
    /// <summary>
    /// Lists one connector collection of the object's graphic; each index is the port's zero-based
    /// position in that collection, and a missing graphic or collection gives an empty list.
    /// </summary>
    private static List<object> Ports(object obj, string name)
    {
        List<object> result = new List<object>();
        IEnumerable ports = Get(Get(obj, "GraphicObject"), name) as IEnumerable;
        if (ports != null)
            foreach (object port in ports)
                result.Add(Dict("index", result.Count, "name", Text(Get(port, "ConnectorName")),
                                "attached", Get(port, "IsAttached"), "type", Text(Get(port, "Type"))));
        return result;
    }

    /// <summary>
    /// Applies a plain spec in a fixed order: clear the stored structured spec where needed, then
    /// set the property package, temperature, pressure and mass flow, full composition, whitelisted
    /// model parameters and writable simulator properties. A rejected entry throws, and settings
    /// already made for the same spec stay applied.
    /// </summary>
    private static void Apply(object sim, object obj, Dictionary<string, object> spec)
    {
        // When a spec edits parameters or properties without a structured "spec", the annotation
        // text from the marker onward is dropped, so Settings stops reporting a structured spec
        // next to directly changed values.
        if (Value(spec, "spec", null) == null && (Map(Value(spec, "parameters", Dict())).Count > 0 || Map(Value(spec, "properties", Dict())).Count > 0))
        {
            string note = Text(Get(obj, "Annotation"));
            int index = note.IndexOf(Prefix);
            if (index >= 0) Set(obj, "Annotation", note.Substring(0, index));
        }
        if (Value(spec, "property_package", null) != null)
            Set(obj, "PropertyPackage", Package(sim, Text(spec["property_package"])));
        // Each key present maps to one setter, e.g. temperature_k 350 calls SetTemperature(350.0);
        // absent or null keys are skipped.
        foreach (string key in new[] { "temperature_k", "pressure_pa", "mass_flow_kg_s" })
        {
            if (Value(spec, key, null) == null) continue;
            Call(obj, key == "temperature_k" ? "SetTemperature" : key == "pressure_pa" ? "SetPressure" : "SetMassFlow",
                 Convert.ToDouble(spec[key], CultureInfo.InvariantCulture));
        }
        // The composition must name every selected compound. A count mismatch throws, and a wrong
        // name with the right count fails on lookup. Fractions are passed in the stream's compound
        // order rather than JSON order, and they are not normalized.
        if (Value(spec, "mole_fractions", null) != null)
        {
            Dictionary<string, object> values = Map(spec["mole_fractions"]);
            string[] compounds = (string[])Call(obj, "GetCompoundNames");
            if (values.Count != compounds.Length) throw new ArgumentException("List all selected compounds for " + Tag(obj));
            double[] fractions = new double[compounds.Length];
            for (int i = 0; i < compounds.Length; i++)
                fractions[i] = Convert.ToDouble(values[compounds[i]], CultureInfo.InvariantCulture);
            Call(obj, "SetOverallComposition", fractions);
        }

        // Parameters are checked against the list inspect reports; the value is converted to the
        // property type by ConvertArg, so enum parameters take names.
        HashSet<string> names = new HashSet<string>();
        foreach (object item in Parameters(obj)) names.Add(Text(Map(item)["name"]));
        foreach (KeyValuePair<string, object> pair in Map(Value(spec, "parameters", Dict())))
        {
            if (!names.Contains(pair.Key)) throw new ArgumentException("Inspect before setting model parameter: " + pair.Key);
            PropertyInfo property = Property(obj, pair.Key);
            property.SetValue(obj, ConvertArg(pair.Value, property.PropertyType), null);
        }

        // Simulator properties go through SetPropertyValue; its boolean result counts as
        // acceptance, and false throws.
        HashSet<string> writable = PropertyIds(obj, "RW");
        writable.UnionWith(PropertyIds(obj, "WR"));
        foreach (KeyValuePair<string, object> pair in Map(Value(spec, "properties", Dict())))
        {
            if (!writable.Contains(pair.Key)) throw new ArgumentException("Unknown/read-only DWSIM property: " + pair.Key);
            if (!Convert.ToBoolean(Call(obj, "SetPropertyValue", pair.Key, pair.Value)))
                throw new ArgumentException("DWSIM rejected property " + pair.Key);
        }
    }

    /// <summary>
    /// Rejects types outside Creatable and then asks the flowsheet to create the object at the
    /// given drawing coordinates with the given tag; Call picks the AddObject overload able to take
    /// these arguments.
    /// </summary>
    private static object AddObject(object sim, string type, int x, int y, string tag)
    {
        if (Array.IndexOf(Creatable, type) < 0) throw new ArgumentException("Unsupported creation ObjectType: " + type);
        return Call(sim, "AddObject", type, x, y, tag);
    }

    /// <summary>
    /// Lists distinct stream links as source and target tags with connector indices. Each object's
    /// input, output and energy connectors are checked, and only attached connectors whose link has
    /// tags at both ends count. A link seen from both ends is reported once because its
    /// "source|target" key is remembered.
    /// </summary>
    private static List<object> Connections(object sim)
    {
        List<object> result = new List<object>();
        HashSet<string> seen = new HashSet<string>();
        foreach (DictionaryEntry entry in Objects(sim))
        {
            object graphics = Get(entry.Value, "GraphicObject");
            List<object> ports = new List<object>();
            foreach (string name in new[] { "InputConnectors", "OutputConnectors" })
            {
                if (Get(graphics, name) is IEnumerable)
                    foreach (object port in (IEnumerable)Get(graphics, name)) ports.Add(port);
            }
            // EnergyConnector is added even when absent; the null check below skips it.
            ports.Add(Get(graphics, "EnergyConnector"));
            foreach (object port in ports)
            {
                if (port == null || !object.Equals(Get(port, "IsAttached"), true)) continue;
                object link = Get(port, "AttachedConnector");
                string source = Text(Get(Get(link, "AttachedFrom"), "Tag"));
                string target = Text(Get(Get(link, "AttachedTo"), "Tag"));
                string key = source + "|" + target;
                if (source == "" || target == "" || !seen.Add(key)) continue;
                result.Add(Dict("source", source, "target", target,
                                "source_port", Get(link, "AttachedFromConnectorIndex"),
                                "target_port", Get(link, "AttachedToConnectorIndex")));
            }
        }

        return result;
    }

    /// <summary>
    /// Net energy input of a unit, chosen by runtime type name: zero for Mixer, Splitter, Valve,
    /// Recycle and Tank; HeatDuty for heaters, pumps and compressors; negated duty for coolers and
    /// expanders; negated EnergyImb or HeatLoss for component separators and heat exchangers;
    /// column duties combined as shown. E.g. a ShortcutColumn with m_Qb 500 and m_Qc 450 gives 50.
    /// Unlisted types give null.
    /// </summary>
    private static object NetEnergy(object obj)
    {
        string type = obj.GetType().Name;
        if (Array.IndexOf(new[] { "Mixer", "Splitter", "Valve", "Recycle", "Tank" }, type) >= 0) return 0d;
        if (type == "ComponentSeparator")
        {
            object duty = Get(obj, "EnergyImb");
            return duty == null ? null : (object)(-Convert.ToDouble(duty));
        }
        if (type == "HeatExchanger") return -Convert.ToDouble(Get(obj, "HeatLoss"));
        if (type == "Heater" || type == "Pump" || type == "Compressor") return Get(obj, "HeatDuty");
        if (type == "Cooler" || type == "Expander")
        {
            object duty = Get(obj, "HeatDuty");
            return duty == null ? null : (object)(-Convert.ToDouble(duty));
        }
        if (type == "DistillationColumn") return Convert.ToDouble(Get(obj, "ReboilerDuty")) - Convert.ToDouble(Get(obj, "CondenserDuty"));
        if (type == "ShortcutColumn") return Convert.ToDouble(Get(obj, "m_Qb")) - Convert.ToDouble(Get(obj, "m_Qc"));
        // Vessels and any type whose name starts with "Reactor" report DeltaQ unchanged.
        if (type == "Vessel" || type.StartsWith("Reactor")) return Get(obj, "DeltaQ");
        return null;
    }

    /// <summary>
    /// Builds a new flowsheet from a model. Compounds come first, then the main package, extra
    /// packages and reactions, since these read the selected compounds. Each object is created,
    /// given the main package if it has a writable PropertyPackage, and then has its plain spec
    /// applied. Connections are made only once all objects exist, and structured specs run last so
    /// that column feeds and stream names resolve.
    /// </summary>
    private static void Build(object sim, Dictionary<string, object> model)
    {
        foreach (object compound in (IEnumerable)model["compounds"]) Call(sim, "AddCompound", Text(compound));
        object package = Call(sim, "CreateAndAddPropertyPackage", Text(model["property_package"]));
        // A null result is treated as an unavailable package name.
        if (package == null) throw new ArgumentException("Property package not available");
        ConfigurePackages(sim, (IEnumerable)Value(model, "property_packages", new object[0]));
        ConfigureReactions(sim, model);
        foreach (object item in (IEnumerable)model["objects"])
        {
            Dictionary<string, object> spec = Map(item);
            object obj = AddObject(sim, Text(spec["type"]), Convert.ToInt32(spec["x"]), Convert.ToInt32(spec["y"]), Text(spec["tag"]));
            PropertyInfo packageProperty = Property(obj, "PropertyPackage");
            // The main package is assigned first; a property_package in the object's own spec,
            // applied next, replaces it.
            if (packageProperty != null && packageProperty.CanWrite) packageProperty.SetValue(obj, package, null);
            Apply(sim, obj, spec);
        }
        foreach (object item in (IEnumerable)model["connections"])
        {
            Dictionary<string, object> link = Map(item);
            try
            {
                // Column feeds, distillate and bottoms are wired through the column's own methods
                // when a column spec covers this link; all other links use ConnectObjects with the
                // given port indices.
                if (ColumnConnection(sim, model, link)) continue;
                Call(sim, "ConnectObjects", Get(Find(sim, Text(link["source"])), "GraphicObject"),
                          Get(Find(sim, Text(link["target"])), "GraphicObject"), link["source_port"], link["target_port"]);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with the link named, e.g. "Connection F1[0] -> C1[0]:
                // message", so a bad connection can be located.
                throw new ArgumentException("Connection " + Text(link["source"]) + "[" + Text(link["source_port"]) + "] -> "
                                            + Text(link["target"]) + "[" + Text(link["target_port"]) + "]: " + ex.GetBaseException().Message);
            }
        }

        // Objects are looked up again by tag because the values returned by AddObject are not kept
        // past the first loop.
        foreach (object item in (IEnumerable)model["objects"]) Advanced(sim, Find(sim, Text(Map(item)["tag"])), Map(item));
    }

    /// <summary>
    /// Turns the flowsheet into result dictionaries. Material streams get conditions, composition,
    /// component and element flows and enthalpy totals; energy streams get their flow; all other
    /// objects are units with energy balance, settings and diagnostics. In inspect mode a non-empty
    /// selection limits the objects read, and each entry also gets parameters and ports. Outside
    /// inspect mode every stream is checked for completeness. Property packages with their
    /// interaction tables are always appended.
    /// </summary>
    private static Dictionary<string, object> Read(object sim, bool inspect, HashSet<string> selected)
    {
        List<object> streams = new List<object>(), units = new List<object>(), energy = new List<object>(), all = new List<object>();
        List<string> resultErrors = new List<string>();
        List<object> packages = new List<object>();
        foreach (DictionaryEntry entry in Objects(sim))
        {
            object obj = entry.Value;
            string type = obj.GetType().Name;
            // The selection matches either tag or internal name; an empty set means every object.
            if (inspect && selected.Count > 0 && !selected.Contains(Tag(obj)) && !selected.Contains(Text(Get(obj, "Name")))) continue;
            Dictionary<string, object> data = Dict("tag", Tag(obj), "name", Text(Get(obj, "Name")), "type", type,
                                              "calculated", Get(Get(obj, "GraphicObject"), "Calculated"),
                                              "error", Text(Get(obj, "ErrorMessage")));
            data["property_package_id"] = Text(Get(Get(obj, "PropertyPackage"), "UniqueID"));
            if (type == "MaterialStream")
            {
                data["temperature_k"] = Optional(obj, "GetTemperature");
                data["pressure_pa"] = Optional(obj, "GetPressure");
                data["mass_flow_kg_s"] = Optional(obj, "GetMassFlow");
                data["compounds"] = Optional(obj, "GetCompoundNames");
                data["mole_fractions"] = Optional(obj, "GetOverallComposition");
                data["molar_flow_mol_s"] = Optional(obj, "GetMolarFlow");
                data["specific_enthalpy_kj_kg"] = Optional(obj, "GetMassEnthalpy");
                // Enthalpy flow = specific enthalpy × mass flow, e.g. 120 kJ/kg × 2 kg/s = 240,
                // set only when both readings succeeded.
                if (data["specific_enthalpy_kj_kg"] != null && data["mass_flow_kg_s"] != null)
                    data["enthalpy_flow_kw"] = Convert.ToDouble(data["specific_enthalpy_kj_kg"]) * Convert.ToDouble(data["mass_flow_kg_s"]);
                Dictionary<string, object> componentFlows = Dict();
                Dictionary<string, object> elements = Dict();
                Dictionary<string, object> molecularWeights = Dict();
                double formationEnthalpyFlow = 0;
                bool hasFormationEnthalpy = true;
                bool hasElementData = true;
                foreach (string compound in (string[])data["compounds"])
                {
                    double flow = Convert.ToDouble(Call(obj, "GetCompoundMassFlow", compound));
                    componentFlows[compound] = flow;
                    object properties = ((IDictionary)Get(sim, "SelectedCompounds"))[compound];
                    double molarWeight = Convert.ToDouble(Get(properties, "Molar_Weight"));
                    molecularWeights[compound] = molarWeight;
                    IDictionary compoundElements = Get(properties, "Elements") as IDictionary;
                    // A single compound without element data marks the stream's element totals
                    // incomplete; that compound's flow then adds nothing to them.
                    if (compoundElements == null || compoundElements.Count == 0) hasElementData = false;
                    if (compoundElements != null)
                        foreach (DictionaryEntry element in compoundElements)
                        {
                            string symbol = Text(element.Key);
                            // Element flow = mass flow / molar weight × 1000 × atoms per molecule;
                            // e.g. 0.018 kg/s of a compound with molar weight 18 and 2 H atoms
                            // adds 0.018 / 18 × 1000 × 2 = 2 mol/s of H, summed over all
                            // compounds.
                            elements[symbol] = (elements.ContainsKey(symbol) ? Convert.ToDouble(elements[symbol]) : 0d)
                                               + flow / molarWeight * 1000d * Convert.ToDouble(element.Value);
                        }

                    // Each compound adds flow × its IG_Enthalpy_of_Formation_25C value; if any
                    // compound lacks it, total_enthalpy_flow_kw is left out.
                    object ig = Get(properties, "IG_Enthalpy_of_Formation_25C");
                    if (ig == null) hasFormationEnthalpy = false;
                    else formationEnthalpyFlow += flow * Convert.ToDouble(ig);
                }

                data["component_mass_flows_kg_s"] = componentFlows;
                data["molecular_weights_g_mol"] = molecularWeights;
                data["element_flows_mol_s"] = elements;
                data["element_data_complete"] = hasElementData;
                if (hasFormationEnthalpy && data.ContainsKey("enthalpy_flow_kw"))
                    data["total_enthalpy_flow_kw"] = Convert.ToDouble(data["enthalpy_flow_kw"]) + formationEnthalpyFlow;
                // Checks after a solve: temperature and pressure must be finite and positive; mass
                // flow must be finite and not below -1e-12; there must be one fraction per
                // compound, each within [-1e-10, 1.0000000001], summing to 1 within 1e-6. A stream
                // with |mass flow| ≤ 1e-12 only needs a valid mass flow.
                if (!inspect)
                {
                    bool complete = true;
                    // A missing mass flow becomes NaN, which fails the zero test, since
                    // comparisons with NaN are false, and then fails the finiteness check.
                    double massFlow = data["mass_flow_kg_s"] == null ? double.NaN : Convert.ToDouble(data["mass_flow_kg_s"]);
                    bool zeroMassFlow = Math.Abs(massFlow) <= 1e-12;
                    foreach (string key in new[] { "temperature_k", "pressure_pa", "mass_flow_kg_s" })
                    {
                        if (zeroMassFlow && key != "mass_flow_kg_s") continue;
                        double value = data[key] == null ? double.NaN : Convert.ToDouble(data[key]);
                        if (double.IsNaN(value) || double.IsInfinity(value)
                            || (key == "mass_flow_kg_s" ? value < -1e-12 : value <= 0)) complete = false;
                    }

                    double[] fractions = data["mole_fractions"] as double[];
                    string[] fractionCompounds = data["compounds"] as string[];
                    double sumFractions = 0;
                    if (!zeroMassFlow && (fractions == null || fractionCompounds == null
                        || fractions.Length != fractionCompounds.Length || fractions.Length == 0))
                        complete = false;
                    else if (!zeroMassFlow)
                        foreach (double fraction in fractions)
                        {
                            if (double.IsNaN(fraction) || double.IsInfinity(fraction) || fraction < -1e-10 || fraction > 1.0000000001)
                                complete = false;
                            sumFractions += fraction;
                        }
                    // E.g. fractions 0.5, 0.3 and 0.2000005 sum to 1.0000005 and pass; 0.5, 0.3
                    // and 0.19 sum to 0.99 and mark the stream incomplete.
                    if (!zeroMassFlow && Math.Abs(sumFractions - 1) > 1e-6) complete = false;
                    if (!complete) resultErrors.Add("Incomplete or invalid material stream result: " + Tag(obj));
                }
                streams.Add(data);
            }
            else if (type == "EnergyStream")
            {
                data["energy_flow_kw"] = Get(obj, "EnergyFlow");
                energy.Add(data);
            }
            else
            {
                // Full property listings are built here only for normal reads; inspect adds them
                // below only when specific objects were selected.
                if (!inspect) data["properties"] = Properties(sim, obj);
                data["net_energy_input_kw"] = NetEnergy(obj);
                data["reactive"] = type.StartsWith("Reactor");
                data["settings"] = Settings(obj);
                data["diagnostics"] = Diagnostics(obj);
                units.Add(data);
            }

            // Inspect extras apply to every kind of object, streams included.
            if (inspect)
            {
                if (selected.Count > 0) data["properties"] = Properties(sim, obj);
                data["parameters"] = Parameters(obj);
                data["settings"] = Settings(obj);
                data["diagnostics"] = Diagnostics(obj);
                data["input_ports"] = Ports(obj, "InputConnectors");
                data["output_ports"] = Ports(obj, "OutputConnectors");
                object energyConnector = Get(Get(obj, "GraphicObject"), "EnergyConnector");
                // Null when the graphic has no energy connector.
                data["energy_connector"] = energyConnector == null ? null : Dict("attached", Get(energyConnector, "IsAttached"), "type", Text(Get(energyConnector, "Type")));
            }
            all.Add(data);
        }

        // Every property package is listed whatever the selection, with its dictionary key, tag,
        // model name, type and interactions.
        foreach (DictionaryEntry entry in (IDictionary)Get(sim, "PropertyPackages"))
            packages.Add(Dict("id", Text(entry.Key), "key", Text(Get(entry.Value, "Tag")),
                              "name", Text(Get(entry.Value, "ComponentName")),
                              "type", entry.Value.GetType().Name,
                              "interactions", Interactions(sim, entry.Value)));
        // stream_count and unit_count count what was read after selection, while total_objects
        // counts the whole flowsheet; inspect results carry objects in place of energy_streams.
        return Dict("solved", Convert.ToBoolean(Get(sim, "Solved")),
                    "error", Text(Get(sim, "ErrorMessage")), "stream_count", streams.Count, "unit_count", units.Count,
                    "streams", streams, "unit_operations", units,
                    "energy_streams", inspect ? null : energy, "objects", inspect ? all : null,
                    "property_packages", packages, "result_errors", resultErrors,
                    "total_objects", Objects(sim).Count);
    }

    /// <summary>
    /// Makes a result serializable, recursively: NaN and infinite doubles become null, any
    /// dictionary becomes a string-keyed dictionary, any other sequence becomes a list, and enums
    /// become their names. Strings are excluded first because they are sequences too and would
    /// otherwise turn into character lists. Other values pass through unchanged.
    /// </summary>
    private static object Sanitize(object value)
    {
        if (value != null && !(value is string) && !(value is bool))
        {
            if (value is double && (double.IsNaN((double)value) || double.IsInfinity((double)value))) return null;
            if (value is IDictionary)
            {
                Dictionary<string, object> result = Dict();
                foreach (DictionaryEntry item in (IDictionary)value) result[Text(item.Key)] = Sanitize(item.Value);
                return result;
            }
            if (value is IEnumerable)
            {
                List<object> result = new List<object>();
                foreach (object item in (IEnumerable)value) result.Add(Sanitize(item));
                return result;
            }
            if (value.GetType().IsEnum) return value.ToString();
        }
        return value;
    }

    /// <summary>
    /// Expects the request path, the result path and the simulator home. Exit code 2 means bad
    /// usage and writes no result file; 1 means failure, with an error result written; 0 means
    /// success.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Console output goes to standard error, so nothing printed during the run lands on
        // standard output.
        Console.SetOut(Console.Error);
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: DwsimRunner request.json result.json DWSIM_HOME");
            return 2;
        }

        // The output path is resolved before the try block so the catch block can always write the
        // error result there.
        string outputPath = Path.GetFullPath(args[1]);
        try
        {
            Home = Path.GetFullPath(args[2]);
            // The request path is resolved before the working directory changes, like the output
            // path, so a relative path names a file where the runner was started.
            string requestPath = Path.GetFullPath(args[0]);
            // The working directory and the resolver are set before the automation assembly is
            // loaded, so its dependencies resolve from the home folder.
            Directory.SetCurrentDirectory(Home);
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Dictionary<string, object> request = Map(Json.DeserializeObject(File.ReadAllText(requestPath, Encoding.UTF8)));
            string action = Text(request["action"]);
            object automation = Activator.CreateInstance(Assembly.LoadFrom(Path.Combine(Home, "DWSIM.Automation.dll"))
                .GetType("DWSIM.Automation.Automation3"));
            // create, catalog, and check with a model start from a new flowsheet; every other
            // action loads flowsheet_path.
            object sim = action == "create" || action == "catalog"
                || (action == "check" && Value(request, "model", null) != null)
                ? Call(automation, "CreateFlowsheet") : Call(automation, "LoadFlowsheet", Text(request["flowsheet_path"]));
            Dictionary<string, object> result;
            if (action == "layout")
            {
                result = ApplyNativeLayout(sim, Map(request["compiled_layout"]));
                result["solver_executed"] = false;
            }
            else if (action == "inspect" && Text(Value(request, "view", "process")) == "layout")
            {
                // Preview images go to a "preview" folder beside the result file, and nothing is
                // solved.
                result = Dict("graphics", ReadLayout(sim, Path.Combine(Path.GetDirectoryName(outputPath), "preview"), true),
                              "solver_executed", false);
            }
            else if (action == "catalog")
            {
                // catalog lists compound names with CAS number and formula, the available package
                // names and the creatable types.
                List<object> compounds = new List<object>();
                IDictionary available = (IDictionary)Get(sim, "AvailableCompounds");
                foreach (DictionaryEntry entry in available)
                    compounds.Add(Dict("name", Text(entry.Key), "cas", Text(Get(entry.Value, "CAS_Number")),
                                       "formula", Text(Get(entry.Value, "Formula"))));
                result = Dict("compounds", compounds,
                              "property_packages", Call(sim, "GetAvailablePropertyPackages"),
                              "object_types", Creatable);
            }
            else
            {
                // General path: optional build, package configuration, staged initialization,
                // updates, save, solve, read and a second save; inspect and check skip saving and
                // solving.
                if (action == "create" || (action == "check" && Value(request, "model", null) != null))
                    Build(sim, Map(request["model"]));
                ConfigurePackages(sim, (IEnumerable)Value(request, "property_packages", new object[0]));
                List<object> initialization = new List<object>();
                // Each stage is a list of specs applied together before one solve, so a later
                // stage starts from the state solved by earlier ones; each snapshot records
                // streams, solver errors and connections at that point.
                foreach (object stage in (IEnumerable)Value(request, "initialization", new object[0]))
                {
                    foreach (object item in (IEnumerable)stage)
                    {
                        Dictionary<string, object> spec = Map(item);
                        object obj = Find(sim, Text(spec["tag"]));
                        Apply(sim, obj, spec);
                        Advanced(sim, obj, spec);
                    }
                    List<string> stageErrors = new List<string>();
                    try
                    {
                        // Errors can come back as a sequence of exceptions or other values, or the
                        // call can throw wrapped in TargetInvocationException; both end up as
                        // messages and do not abort the run.
                        object errors = CalculateFlowsheet(automation, sim);
                        IEnumerable items = errors as IEnumerable;
                        if (items != null) foreach (object error in items)
                            stageErrors.Add(error is Exception ? ((Exception)error).GetBaseException().Message : Text(error));
                    }
                    catch (TargetInvocationException ex) { stageErrors.Add(ex.GetBaseException().Message); }
                    Dictionary<string, object> snapshot = Read(sim, false, new HashSet<string>());
                    snapshot["solver_errors"] = stageErrors;
                    snapshot["connections"] = Connections(sim);
                    initialization.Add(snapshot);
                }
                // Updates are applied after initialization without their own solve; the main solve
                // below picks them up.
                foreach (object item in (IEnumerable)Value(request, "updates", new object[0]))
                { Dictionary<string, object> spec = Map(item); object obj = Find(sim, Text(spec["tag"])); Apply(sim, obj, spec); Advanced(sim, obj, spec); }

                List<string> solverErrors = new List<string>();
                if (action != "inspect" && action != "check")
                {
                    // Saving before the solve leaves a saved specification on disk even if solving
                    // throws; the second save below stores the solved state.
                    Call(automation, "SaveFlowsheet", sim, Text(request["save_path"]), true);
                    try
                    {
                        object errors = CalculateFlowsheet(automation, sim);
                        IEnumerable items = errors as IEnumerable;
                        if (items != null)
                            foreach (object error in items) solverErrors.Add(error is Exception
                                ? ((Exception)error).GetBaseException().Message : Text(error));
                    }
                    catch (TargetInvocationException ex) { solverErrors.Add(ex.GetBaseException().Message); }
                }

                HashSet<string> requested = new HashSet<string>();
                // Each requested tag is resolved first, so an unknown or ambiguous tag fails the
                // whole request; the set keeps the tag text as given.
                foreach (object tag in (IEnumerable)Value(request, "object_tags", new object[0])) { Find(sim, Text(tag)); requested.Add(Text(tag)); }
                result = Read(sim, action == "inspect" || action == "check", requested);
                result["solver_errors"] = solverErrors;
                result["connections"] = Connections(sim);
                result["initialization"] = initialization;
                result["configuration_metadata"] = ConfigurationMetadata(sim);
                result["reactions"] = ReactionData(sim);
                // Inspect and check report through objects, so the streams and units lists are
                // cleared.
                if (action == "inspect" || action == "check")
                {
                    result["streams"] = null;
                    result["unit_operations"] = null;
                }
                // Any solver error overrides the flowsheet's own Solved flag.
                if (solverErrors.Count > 0) result["solved"] = false;
                if (action != "inspect" && action != "check")
                {
                    string savePath = Text(request["save_path"]);
                    Call(automation, "SaveFlowsheet", sim, savePath, true);
                    result["saved_flowsheet"] = savePath;
                }
            }

            result["engine"] = "DWSIM";
            // Version taken from the file version of DWSIM.exe in the home folder.
            result["version"] = FileVersionInfo.GetVersionInfo(Path.Combine(Home, "DWSIM.exe")).FileVersion;
            result["action"] = action;
            result["units"] = Dict("temperature", "K", "pressure", "Pa", "mass_flow", "kg/s",
                                   "energy_flow", "kW", "composition", "mole fraction");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(outputPath, Json.Serialize(Sanitize(result)), new UTF8Encoding(false));
            return 0;
        }
        catch (Exception ex)
        {
            // On failure the partial result is discarded; the file holds only solved=false and the
            // full base exception text.
            string error = ex.GetBaseException().ToString();
            Console.Error.WriteLine(error);
            File.WriteAllText(outputPath, Json.Serialize(Dict("solved", false, "error", error)), new UTF8Encoding(false));
            return 1;
        }
    }
    /// <summary>
    /// All graphic objects, including drawing-only items that are not simulation objects.
    /// </summary>
    private static List<object> Graphics(object sim)
    {
        List<object> result = new List<object>();
        foreach (DictionaryEntry item in (IDictionary)Get(sim, "GraphicObjects")) result.Add(item.Value);
        return result;
    }

    /// <summary>
    /// Parsed layout metadata, or an empty dictionary when none is stored.
    /// </summary>
    private static object LayoutMetadata(object sim)
    {
        object value;
        return Metadata(sim).TryGetValue(LayoutKey, out value) ? Json.DeserializeObject(Text(value)) : Dict();
    }

    /// <summary>
    /// Reads a numeric member, using fallback when it is absent; a present value must convert to
    /// double.
    /// </summary>
    private static double Number(object obj, string key, double fallback)
    {
        object value = Get(obj, key);
        return value == null ? fallback : Convert.ToDouble(value);
    }

    /// <summary>
    /// Gives every writable typeface property the graphic has the same named family; typeface
    /// properties it lacks are skipped.
    /// </summary>
    private static void Font(object go)
    {
        foreach (string name in new[] { "RegularTypeFace", "BoldTypeFace", "ItalicTypeFace", "BoldItalicTypeFace" })
            if (Property(go, name) != null && Property(go, name).CanWrite)
                Set(go, name, SkiaSharp.SKTypeface.FromFamilyName("Microsoft YaHei"));
    }

    /// <summary>
    /// Lists every attached link between graphics, special connectors included, with endpoint names
    /// and tags, port indices, energy flags and route points. A link is recorded once even when
    /// reached from both of its ends. SetupPositioning runs before PointList is read, so the points
    /// follow the current positions.
    /// </summary>
    private static List<object> NativeEdges(object sim)
    {
        List<object> result = new List<object>();
        HashSet<object> seen = new HashSet<object>();
        foreach (object graphic in Graphics(sim))
        {
            List<object> ports = new List<object>();
            foreach (string name in new[] { "InputConnectors", "OutputConnectors", "SpecialConnectors" })
                if (Get(graphic, name) is IEnumerable) foreach (object port in (IEnumerable)Get(graphic, name)) ports.Add(port);
            ports.Add(Get(graphic, "EnergyConnector"));
            foreach (object port in ports)
            {
                if (port == null || !Equals(Get(port, "IsAttached"), true)) continue;
                object link = Get(port, "AttachedConnector");
                if (link == null || !seen.Add(link)) continue;
                object source = Get(link, "AttachedFrom"), target = Get(link, "AttachedTo");
                if (source == null || target == null) continue;
                Call(link, "SetupPositioning");
                List<object> points = new List<object>();
                foreach (object point in (IEnumerable)Get(link, "PointList"))
                    points.Add(new double[] { Number(point, "X", 0), Number(point, "Y", 0) });
                result.Add(Dict("source_id", Text(Get(source, "Name")), "target_id", Text(Get(target, "Name")),
                                "source", Text(Get(source, "Tag")), "target", Text(Get(target, "Tag")),
                                "source_port", Get(link, "AttachedFromConnectorIndex"),
                                "target_port", Get(link, "AttachedToConnectorIndex"),
                                "source_energy", Get(link, "AttachedFromEnergy"),
                                "target_energy", Get(link, "AttachedToEnergy"),
                                "points", points));
            }
        }

        return result;
    }

    private static object[] NativePorts(object go, string key)
    {
        List<object> result = new List<object>();
        IEnumerable ports = Get(go, key) as IEnumerable;
        if (ports != null) foreach (object port in ports)
            result.Add(Dict("index", result.Count, "name", Text(Get(port, "ConnectorName")),
                            "x", Number(Get(port, "Position"), "X", 0), "y", Number(Get(port, "Position"), "Y", 0),
                            "attached", Get(port, "IsAttached"), "type", Text(Get(port, "Type"))));
        return result.ToArray();
    }

    /// <summary>
    /// Collects layout geometry for all graphics, plus edges and stored metadata, and optionally
    /// renders previews. Node bounds include the label, measured with the graphic's own typeface
    /// and font size; the box reaches 2.8 font sizes plus 8 below the shape. E.g. width 40, height
    /// 40, font 10 and a 60-wide label give bounds [-10, 0, 50, 76]. The overall extent plus a
    /// 50-unit margin becomes one overview image, and each group with four bounds values is tiled
    /// into further images.
    /// </summary>
    private static Dictionary<string, object> ReadLayout(object sim, string directory, bool render)
    {
        Directory.CreateDirectory(directory);
        List<object> graphics = Graphics(sim);
        HashSet<string> simulationTags = new HashSet<string>();
        foreach (DictionaryEntry entry in Objects(sim)) simulationTags.Add(Text(Get(entry.Value, "Name")));
        List<object> nodes = new List<object>();
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (object go in graphics)
        {
            // Connectors are repositioned first so the port positions reported below match the
            // shape's current place.
            Call(go, "PositionConnectors");
            double x = Number(go, "X", 0), y = Number(go, "Y", 0), width = Number(go, "Width", 20), height = Number(go, "Height", 20);
            string tag = Text(Get(go, "Tag"));
            // A graphic counts as simulation when its Name is also a simulation object's Name.
            bool simulation = simulationTags.Contains(Text(Get(go, "Name")));
            double fontSize = Number(go, "FontSize", 10), labelWidth = 0;
            using (SkiaSharp.SKPaint paint = new SkiaSharp.SKPaint())
            {
                paint.Typeface = Get(go, Text(Get(go, "FontStyle")) == "Bold" ? "BoldTypeFace" : "RegularTypeFace") as SkiaSharp.SKTypeface ?? SkiaSharp.SKTypeface.Default;
                paint.TextSize = (float)fontSize;
                labelWidth = paint.MeasureText(tag);
            }
            double[] bounds = { Math.Min(0, (width - labelWidth) / 2.0), 0, Math.Max(width, (width + labelWidth) / 2.0), height + fontSize * 2.8 + 8 };
            // Bounds are offsets from X and Y; minY uses Y directly because the top offset is
            // always 0.
            minX = Math.Min(minX, x + bounds[0]); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x + bounds[2]); maxY = Math.Max(maxY, y + bounds[3]);
            nodes.Add(Dict("name", Text(Get(go, "Name")), "tag", tag, "type", Text(Get(go, "ObjectType")),
                           "simulation", simulation, "x", x, "y", y, "width", width, "height", height,
                           "rotation", Get(go, "Rotation"), "flipped_h", Get(go, "FlippedH"), "flipped_v", Get(go, "FlippedV"),
                           "label_width", labelWidth, "label_bounds", bounds,
                           "input_ports", NativePorts(go, "InputConnectors"), "output_ports", NativePorts(go, "OutputConnectors"),
                           "energy_port", Get(go, "EnergyConnector") == null ? null : Dict(
                               "x", Number(Get(Get(go, "EnergyConnector"), "Position"), "X", 0),
                               "y", Number(Get(Get(go, "EnergyConnector"), "Position"), "Y", 0))));
        }
        List<object> edges = NativeEdges(sim);
        Dictionary<string, object> metadata = Map(LayoutMetadata(sim));
        List<object> previews = new List<object>();
        if (nodes.Count > 0 && render)
        {
            double[] bounds = { minX - 50, minY - 50, maxX + 50, maxY + 50 };
            previews.Add(RenderNative(sim, directory, "overview", bounds, 2400));
            foreach (object item in (IEnumerable)Value(metadata, "groups", new object[0]))
            {
                Dictionary<string, object> group = Map(item);
                List<double> rect = new List<double>();
                foreach (object value in (IEnumerable)Value(group, "bounds", new object[0])) rect.Add(Convert.ToDouble(value));
                if (rect.Count != 4) continue;
                // Tiles step by 1800 across and 1300 down but cover up to 1900 by 1400, so
                // neighbours overlap by 100; edge tiles are clipped to the group and the loops
                // stop once a tile reaches the edge. E.g. a group 4000 wide gets tiles starting at
                // 0, 1800 and 3600, the last ending at 4000.
                for (double top = rect[1]; top < rect[3]; top += 1300)
                {
                    for (double left = rect[0]; left < rect[2]; left += 1800)
                    {
                        // The running preview count in the name keeps file names unique across
                        // groups.
                        previews.Add(RenderNative(sim, directory, "group-" + Text(group["id"]) + "-" + previews.Count,
                            new[] { left, top, Math.Min(left + 1900, rect[2]), Math.Min(top + 1400, rect[3]) }, 3000));
                        if (left + 1900 >= rect[2]) break;
                    }
                    if (top + 1400 >= rect[3]) break;
                }
            }
        }
        return Dict("nodes", nodes, "edges", edges, "metadata", metadata, "previews", previews);
    }

    /// <summary>
    /// Renders one rectangle of the drawing to a PNG. Scale fits the longer side to maxDimension
    /// but never exceeds 1.5; e.g. a 4000×2000 rectangle with 2400 gives 0.6 and a 2400×1200 image.
    /// The canvas is scaled and then translated so the rectangle's top-left lands at the image
    /// origin, and the native surface is set to zoom 1, zero origin and no grid so only the canvas
    /// transform applies.
    /// </summary>
    private static object RenderNative(object sim, string directory, string name, double[] rect, int maxDimension)
    {
        double scale = Math.Min(1.5, maxDimension / Math.Max(rect[2] - rect[0], rect[3] - rect[1]));
        // Max(1, …) keeps at least one pixel in each dimension.
        int width = Math.Max(1, (int)Math.Ceiling((rect[2] - rect[0]) * scale));
        int height = Math.Max(1, (int)Math.Ceiling((rect[3] - rect[1]) * scale));
        using (SkiaSharp.SKSurface surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height)))
        {
            surface.Canvas.Clear(SkiaSharp.SKColors.White);
            surface.Canvas.Scale((float)scale);
            surface.Canvas.Translate((float)-rect[0], (float)-rect[1]);
            object native = Call(sim, "GetSurface");
            Set(native, "Zoom", 1f);
            Set(native, "Origin", new SkiaSharp.SKPoint(0, 0));
            Set(native, "ShowGrid", false);
            Call(native, "UpdateSurface", surface);
            string path = Path.Combine(directory, name + ".png");
            using (SkiaSharp.SKImage image = surface.Snapshot())
            using (SkiaSharp.SKData data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            using (FileStream stream = File.Create(path)) data.SaveTo(stream);
            return Dict("path", path, "bounds", rect, "scale", scale, "width", width,
                        "height", height, "renderer", "DWSIM native SkiaSharp");
        }
    }

    /// <summary>
    /// Applies a compiled layout. Each node is found by graphic Name, gets whichever geometry
    /// fields its spec contains, and has its connectors repositioned. For each group a frame
    /// rectangle and a title text graphic are instantiated and serialized through SaveData into
    /// GraphicObject XML strings returned as annotations; the node specs and the plan come back
    /// alongside.
    /// </summary>
    private static Dictionary<string, object> ApplyNativeLayout(object sim, Dictionary<string, object> plan)
    {
        List<object> updates = new List<object>();
        IDictionary graphics = (IDictionary)Get(sim, "GraphicObjects");
        Dictionary<string, string> properties = new Dictionary<string, string> {
            {"x", "X"}, {"y", "Y"}, {"width", "Width"}, {"height", "Height"},
            {"rotation", "Rotation"}, {"flipped_h", "FlippedH"}, {"flipped_v", "FlippedV"} };
        foreach (object item in (IEnumerable)plan["nodes"])
        {
            Dictionary<string, object> spec = Map(item);
            string name = Text(spec["name"]);
            // An unknown name throws, and nodes already processed keep their new geometry.
            if (!graphics.Contains(name)) throw new ArgumentException("Graphic not found: " + name);
            object go = graphics[name];
            foreach (KeyValuePair<string, string> pair in properties)
                if (spec.ContainsKey(pair.Key)) Set(go, pair.Value, spec[pair.Key]);
            Call(go, "PositionConnectors");
            updates.Add(spec);
        }
        List<object> annotations = new List<object>();
        foreach (object item in (IEnumerable)plan["groups"])
        {
            Dictionary<string, object> group = Map(item);
            List<double> bounds = new List<double>();
            foreach (object value in (IEnumerable)group["bounds"]) bounds.Add(Convert.ToDouble(value));
            string id = Text(group["id"]);
            foreach (string kind in new[] { "frame", "title" })
            {
                string className = kind == "frame" ? "DWSIM.Drawing.SkiaSharp.GraphicObjects.Shapes.RectangleGraphic"
                    : "DWSIM.Drawing.SkiaSharp.GraphicObjects.HTMLTextGraphic";
                object go = Activator.CreateInstance(Assembly.LoadFrom(Path.Combine(Home, "DWSIM.Drawing.SkiaSharp.dll")).GetType(className));
                Set(go, "Name", LayoutPrefix + id + "-" + kind);
                Set(go, "Tag", "");
                Set(go, "X", bounds[0]); Set(go, "Y", bounds[1]);
                // The frame takes the group bounds rounded up to whole units, e.g. [0, 0, 100.2,
                // 50] gives 101 × 50.
                Set(go, "Width", (int)Math.Ceiling(bounds[2] - bounds[0])); Set(go, "Height", (int)Math.Ceiling(bounds[3] - bounds[1]));
                Set(go, "DrawLabel", false); Font(go);
                if (kind == "frame")
                {
                    Set(go, "Text", ""); Set(go, "Fill", false); Set(go, "GradientMode", false);
                    Set(go, "RoundEdges", false); Set(go, "LineColor", SkiaSharp.SKColor.Parse("#88a6b8"));
                    Set(go, "LineWidth", 1);
                }
                else
                {
                    // The title sits 20 right and 12 below the group's corner. Its width is 20 per
                    // title character plus 40, capped at the group width minus 40 and never below
                    // 100; e.g. a 5-character title in a 600-wide group gets 140.
                    Set(go, "X", bounds[0] + 20); Set(go, "Y", bounds[1] + 12);
                    // The title text is escaped with SecurityElement.Escape before it is embedded
                    // in the HTML markup.
                    Set(go, "Text", "<div style=\"font-family: 'Microsoft YaHei', SimSun, sans-serif; font-size: 18px; color: #26465a;\">"
                        + System.Security.SecurityElement.Escape(Text(group["title"])) + "</div>");
                    Set(go, "Size", 18.0); Set(go, "Color", SkiaSharp.SKColor.Parse("#26465a"));
                    Set(go, "Height", 40); Set(go, "Width", Math.Max(100, Math.Min((int)Math.Ceiling(bounds[2]-bounds[0]-40), Text(group["title"]).Length * 20 + 40)));
                }
                // The SaveData elements are wrapped in one GraphicObject element and written
                // without formatting.
                XElement element = new XElement("GraphicObject");
                foreach (object child in (IEnumerable)Call(go, "SaveData"))
                    element.Add(child);
                annotations.Add(element.ToString(SaveOptions.DisableFormatting));
            }
        }
        return Dict("graphic_updates", updates, "annotations", annotations, "metadata", plan);
    }
    /// <summary>
    /// Sets a writable property found up the hierarchy or, failing that, a public instance field,
    /// converting the value with ConvertArg; otherwise it throws with the type and member named, so
    /// every Set on an unknown member fails visibly.
    /// </summary>
    private static void Set(object obj, string name, object value)
    {
        PropertyInfo property = Property(obj, name);
        if (property != null && property.CanWrite) property.SetValue(obj, ConvertArg(value, property.PropertyType), null);
        else
        {
            FieldInfo field = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null) field.SetValue(obj, ConvertArg(value, field.FieldType));
            else throw new ArgumentException("Unsupported native member " + obj.GetType().Name + "." + name);
        }
    }

    /// <summary>
    /// Snapshot of simple members: readable, non-indexed properties of primitive, enum (as name) or
    /// string type, then public fields of primitive or string type, which overwrite a property of
    /// the same name. Getter failures are skipped, and null gives an empty dictionary.
    /// ConfigurePackages also uses it to decide which interaction members are numeric.
    /// </summary>
    private static Dictionary<string, object> Scalars(object obj)
    {
        Dictionary<string, object> result = Dict();
        if (obj == null) return result;
        foreach (PropertyInfo property in obj.GetType().GetProperties())
        {
            if (property.GetIndexParameters().Length != 0 || !property.CanRead) continue;
            try
            {
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type.IsPrimitive || type.IsEnum || type == typeof(string))
                    result[property.Name] = type.IsEnum ? Text(property.GetValue(obj, null)) : property.GetValue(obj, null);
            }
            catch { }
        }

        foreach (FieldInfo field in obj.GetType().GetFields())
            if (field.FieldType.IsPrimitive || field.FieldType == typeof(string)) result[field.Name] = field.GetValue(obj);
        return result;
    }

    /// <summary>
    /// Matches the dictionary key, Tag or UniqueID, and the first match wins; no match throws
    /// ArgumentException, which ConfigurePackages takes to mean the package must be created.
    /// </summary>
    private static object Package(object sim, string id)
    {
        foreach (DictionaryEntry entry in (IDictionary)Get(sim, "PropertyPackages"))
            if (Text(entry.Key) == id || Text(Get(entry.Value, "Tag")) == id || Text(Get(entry.Value, "UniqueID")) == id)
                return entry.Value;
        throw new ArgumentException("Unknown property package key: " + id);
    }

    private static IDictionary<string, object> Metadata(object sim)
    {
        return (IDictionary<string, object>)Get(sim, "ExtraProperties");
    }

    /// <summary>
    /// Package configuration saved by ConfigurePackages, keyed by package key; an empty dictionary
    /// when none exists.
    /// </summary>
    private static object ConfigurationMetadata(object sim)
    {
        object value;
        return Metadata(sim).TryGetValue("ChemELLM_configuration", out value) ? Json.DeserializeObject(Text(value)) : Dict();
    }

    /// <summary>
    /// PR and SRK read their own members; every other model name reads m_uni.
    /// </summary>
    private static object InteractionModel(object pp, string name)
    {
        return Get(pp, name == "PR" ? "m_pr" : name == "SRK" ? "m_srk" : "m_uni");
    }

    /// <summary>
    /// Finds the interaction object for compound a against compound b. Table keys may be compound
    /// names or CAS numbers, so name/name, name/CAS, CAS/name and CAS/CAS are tried in that order,
    /// in this orientation only. With create set and no match, a new pair of the table's value type
    /// is added, keyed by CAS numbers for PR and SRK and by names otherwise. Without a dictionary
    /// table the result is null.
    /// </summary>
    private static object PairData(object sim, object pp, string model, string a, string b, bool create)
    {
        object interactionModel = InteractionModel(pp, model);
        IDictionary table = Get(interactionModel, "InteractionParameters") as IDictionary;
        if (table == null) return null;
        IDictionary selected = (IDictionary)Get(sim, "SelectedCompounds");
        string[] first = {a, Text(Get(selected[a], "CAS_Number"))};
        string[] second = {b, Text(Get(selected[b], "CAS_Number"))};
        foreach (string x in first) foreach (string y in second)
        {
            if (!table.Contains(x)) continue;
            IDictionary inner = (IDictionary)table[x];
            if (inner.Contains(y)) return inner[y];
        }

        if (!create) return null;
        string rowKey = a, pairKey = b;
        if (model == "PR" || model == "SRK") { rowKey = first[1]; pairKey = second[1]; }
        // A missing row is created from the table's value type, and the pair from the row's value
        // type.
        if (!table.Contains(rowKey)) table[rowKey] = Activator.CreateInstance(table.GetType().GetGenericArguments()[1]);
        IDictionary row = (IDictionary)table[rowKey];
        object pair = Activator.CreateInstance(row.GetType().GetGenericArguments()[1]);
        row[pairKey] = pair;
        return pair;
    }

    /// <summary>
    /// Creates or checks each requested package and applies interaction parameters. A package found
    /// by key must have the same model name; otherwise a new package is created and tagged with the
    /// key. Each interaction must match the package model, must reuse the orientation that already
    /// exists, and may set only members that Scalars reports as double. Each spec replaces any
    /// earlier one stored under its key, and the whole store is written back as JSON.
    /// </summary>
    private static void ConfigurePackages(object sim, IEnumerable specs)
    {
        Dictionary<string, object> stored = Map(ConfigurationMetadata(sim));
        foreach (object item in specs)
        {
            Dictionary<string, object> spec = Map(item);
            string key = Text(spec["key"]);
            object package = null;
            try { package = Package(sim, key); }
            catch (ArgumentException) { }
            if (package == null)
            {
                package = Call(sim, "CreateAndAddPropertyPackage", Text(spec["name"]));
                Set(package, "Tag", key);
            }
            else if (Text(Get(package, "ComponentName")) != Text(spec["name"]))
                throw new ArgumentException("Existing package key has a different model: " + key);
            foreach (object raw in (IEnumerable)Value(spec, "interactions", new object[0]))
            {
                Dictionary<string, object> interaction = Map(raw);
                string a = Text(interaction["compound1"]), b = Text(interaction["compound2"]), model = Text(interaction["model"]);
                if (ModelName(package) != model) throw new ArgumentException("Interaction model does not match property package: " + key);
                // E.g. when the table holds only B→A, a request for A→B is rejected instead of
                // creating an opposite entry; when neither exists, A→B is created.
                if (PairData(sim, package, model, a, b, false) == null && PairData(sim, package, model, b, a, false) != null)
                    throw new ArgumentException("Use the compound orientation returned by inspect for " + b + " / " + a);
                object pair = PairData(sim, package, model, a, b, true);
                if (pair == null) throw new ArgumentException("Unsupported interaction model: " + model);
                foreach (KeyValuePair<string, object> parameter in Map(interaction["parameters"]))
                {
                    if (!Scalars(pair).ContainsKey(parameter.Key) || !(Scalars(pair)[parameter.Key] is double))
                        throw new ArgumentException("Inspect numeric interaction member before setting: " + parameter.Key);
                    Set(pair, parameter.Key, parameter.Value);
                }
            }
            // The stored spec keeps user fields such as source, conditions and notes, which
            // Interactions reads back.
            stored[key] = spec;
        }

        Metadata(sim)["ChemELLM_configuration"] = Json.Serialize(stored);
    }

    /// <summary>
    /// Validates and creates reactions, then reaction sets. Every stoichiometric compound must be
    /// selected and have element data, with reactants negative so the totals can cancel: element
    /// sums within 1e-8 and Σ coefficient × molar weight within 0.02. E.g. 2 H2 + O2 → 2 H2O gives
    /// H −4 + 4 = 0 and mass −4.032 − 31.999 + 36.03 ≈ −0.001, so it passes. Each reaction gets its
    /// temperature range before being added.
    /// </summary>
    private static void ConfigureReactions(object sim, Dictionary<string, object> model)
    {
        foreach (object raw in (IEnumerable)Value(model, "reactions", new object[0]))
        {
            Dictionary<string, object> reaction = Map(raw);
            Dictionary<string, double> stoich = new Dictionary<string, double>();
            Dictionary<string, double> elementBalance = new Dictionary<string, double>();
            double massBalance = 0;
            bool complete = true;
            foreach (KeyValuePair<string, object> item in Map(reaction["stoichiometry"]))
            {
                double value = Convert.ToDouble(item.Value);
                stoich[item.Key] = value;
                object properties = ((IDictionary)Get(sim, "SelectedCompounds"))[item.Key];
                if (properties == null) throw new ArgumentException("Reaction compound not selected: " + item.Key);
                massBalance += value * Convert.ToDouble(Get(properties, "Molar_Weight"));
                IDictionary elements = Get(properties, "Elements") as IDictionary;
                if (elements == null || elements.Count == 0) { complete = false; continue; }
                foreach (DictionaryEntry element in elements)
                {
                    string symbol = Text(element.Key);
                    elementBalance[symbol] = (elementBalance.ContainsKey(symbol) ? elementBalance[symbol] : 0)
                        + value * Convert.ToDouble(element.Value);
                }
            }
            if (!complete) throw new ArgumentException("Element data missing: cannot validate reaction " + Text(reaction["key"]));
            foreach (KeyValuePair<string, double> item in elementBalance)
                if (Math.Abs(item.Value) > 1e-8) throw new ArgumentException("Unbalanced reaction element " + item.Key + ": " + Text(reaction["key"]));
            if (Math.Abs(massBalance) > .02) throw new ArgumentException("Reaction molecular mass inconsistent: " + Text(reaction["key"]));
            string key = Text(reaction["key"]);
            object created;
            if (Text(reaction["type"]) == "Conversion")
                created = Call(sim, "CreateConversionReaction", key, Text(reaction["source"]),
                              stoich, Text(reaction["base_compound"]), Text(reaction["phase"]),
                              Text(Convert.ToDouble(reaction["conversion"]) * 100));
            else
            {
                // Equilibrium reactions are created with a fugacity basis in Pa; the K expression
                // type then comes from the equilibrium field, and "Constant" also sets the fixed
                // constant.
                created = Call(sim, "CreateEquilibriumReaction", key, Text(reaction["source"]), stoich,
                              Text(reaction["base_compound"]), Text(reaction["phase"]), "Fugacity", "Pa", 0.0, "");
                Set(created, "KExprType", reaction["equilibrium"]);
                if (Text(reaction["equilibrium"]) == "Constant")
                {
                    Set(created, "KExprType", "Constant");
                    Set(created, "ConstantKeqValue", reaction["equilibrium_constant"]);
                }
            }
            Set(created, "Tmin", reaction["temperature_min_k"]);
            Set(created, "Tmax", reaction["temperature_max_k"]);
            Call(sim, "AddReaction", created);
        }
        // Sets are created after all reactions exist; each listed reaction is looked up by key and
        // added as active with ordinals 0, 1, 2 in listed order.
        foreach (object raw in (IEnumerable)Value(model, "reaction_sets", new object[0]))
        {
            Dictionary<string, object> set = Map(raw);
            object reactionSet = Call(sim, "CreateReactionSet", Text(set["key"]), "ChemELLM explicit reaction set");
            Call(sim, "AddReactionSet", reactionSet);
            int ordinal = 0;
            foreach (object reaction in (IEnumerable)set["reactions"])
            {
                object added = Call(sim, "GetReaction", Text(reaction));
                Call(sim, "AddReactionToSet", Text(Get(added, "ID")), Text(Get(reactionSet, "ID")), true, ordinal++);
            }
        }
    }

    /// <summary>
    /// Derives the interaction model from the package class name, testing NRTL, UNIQUAC, Soave
    /// (SRK) and PengRobinson (PR) in that order; other packages give "" and get no interaction
    /// list.
    /// </summary>
    private static string ModelName(object pp)
    {
        string name = pp.GetType().Name;
        return name.Contains("NRTL") ? "NRTL" : name.Contains("UNIQUAC") ? "UNIQUAC" : name.Contains("Soave") ? "SRK" : name.Contains("PengRobinson") ? "PR" : "";
    }

    /// <summary>
    /// Emits one entry per unordered pair of selected compounds, e.g. three compounds give the
    /// pairs 1–2, 1–3 and 2–3. Whichever orientation exists is reported with its scalar members, or
    /// null when neither does, together with fixed text on the temperature form and units for the
    /// model. A stored user interaction for the package tag with the same orientation replaces
    /// source, conditions and notes and sets origin to user_specified.
    /// </summary>
    private static object Interactions(object sim, object pp)
    {
        List<object> result = new List<object>();
        List<string> compounds = new List<string>();
        foreach (DictionaryEntry entry in (IDictionary)Get(sim, "SelectedCompounds")) compounds.Add(Text(entry.Key));
        string model = ModelName(pp);
        if (model == "") return result;
        for (int i = 0; i < compounds.Count; i++)
            for (int j = i + 1; j < compounds.Count; j++)
            {
                string source = compounds[i], target = compounds[j];
                object pair = PairData(sim, pp, model, source, target, false);
                if (pair == null) { pair = PairData(sim, pp, model, target, source, false); if (pair != null) { source = compounds[j]; target = compounds[i]; } }
                Dictionary<string, object> display = Dict("compound1", source, "compound2", target, "model", model,
                        "parameters", pair == null ? null : Scalars(pair),
                        "origin", pair == null ? "missing_or_implicit_default" : "native_database_or_default",
                        "source", pair == null ? "" : Text(Get(pair, "comment")),
                        "conditions", "待核对",
                        "temperature_form", model == "PR" || model == "SRK" ? "constant kij"
                            : model == "NRTL" ? "tau_ij = (Aij + Bij*T + Cij*T^2)/(1.98721*T)"
                            : "tau_ij = exp((-Aij + Bij*T + Cij*T^2)/(1.98721*T))",
                        "coefficient_units", model == "PR" || model == "SRK" ? "kij dimensionless"
                            : "T K; A cal/mol; B cal/(mol*K); C cal/(mol*K^2); alpha dimensionless (NRTL)",
                        "note", "原生数据库/默认参数，来源和适用性需核对；零值不证明经过实验验证。");
                // Stored configuration is parsed again for each pair, and matching uses the
                // orientation just reported.
                Dictionary<string, object> stored = Map(ConfigurationMetadata(sim));
                object saved;
                if (stored.TryGetValue(Text(Get(pp, "Tag")), out saved))
                    foreach (object item in (IEnumerable)Value(Map(saved), "interactions", new object[0]))
                    {
                        Dictionary<string, object> user = Map(item);
                        if (Text(user["compound1"]) == source && Text(user["compound2"]) == target)
                        {
                            display["origin"] = "user_specified";
                            display["source"] = user["source"];
                            display["conditions"] = user["conditions"];
                            display["notes"] = user["notes"];
                        }
                    }

                result.Add(display);
            }

        return result;
    }

    /// <summary>
    /// Gathers a unit's current configuration: parameter values, column specs, stage pressures and
    /// efficiencies, internal material streams, splitter ratios, a fixed set of shortcut-column
    /// members and the structured spec kept in the annotation. Each block appears only when the
    /// object has that member.
    /// </summary>
    private static object Settings(object obj)
    {
        Dictionary<string, object> result = Dict();
        foreach (object item in Parameters(obj)) { Dictionary<string, object> parameter = Map(item); result[Text(parameter["name"])] = parameter["value"]; }
        IDictionary specs = Get(obj, "Specs") as IDictionary;
        if (specs != null)
        {
            Dictionary<string, object> copy = Dict();
            foreach (DictionaryEntry entry in specs) copy[Text(entry.Key)] = Scalars(entry.Value);
            result["column_specs"] = copy;
        }
        IList stages = Get(obj, "Stages") as IList;
        if (stages != null)
        {
            List<object> copy = new List<object>();
            foreach (object stage in stages)
                copy.Add(Dict("id", Get(stage, "ID"), "pressure_pa", Get(stage, "P"), "efficiency", Get(stage, "Efficiency")));
            result["stages"] = copy;
        }

        IDictionary streams = Get(obj, "MaterialStreams") as IDictionary;
        if (streams != null)
        {
            Dictionary<string, object> copy = Dict();
            foreach (DictionaryEntry entry in streams) copy[Text(entry.Key)] = Scalars(entry.Value);
            result["material_streams"] = copy;
        }

        if (obj.GetType().Name == "Splitter") result["ratios"] = Get(obj, "Ratios");
        if (obj.GetType().Name == "ShortcutColumn")
            foreach (string name in new[] { "m_lightkey", "m_heavykey", "m_lightkeymolarfrac", "m_heavykeymolarfrac",
                                              "m_refluxratio", "m_condenserpressure", "m_boilerpressure", "m_N",
                                              "m_Nmin", "m_Rmin", "m_Qc", "m_Qb" }) result[name] = Get(obj, name);
        object structured = ReadAnnotation(obj);
        if (structured != null) result["structured_spec"] = structured;
        return result;
    }

    /// <summary>
    /// Parses the JSON after the first marker; no marker or unparsable JSON gives null.
    /// </summary>
    private static object ReadAnnotation(object obj)
    {
        string note = Text(Get(obj, "Annotation"));
        int index = note.IndexOf(Prefix);
        if (index < 0) return null;
        try { return Json.DeserializeObject(note.Substring(index + Prefix.Length)); }
        catch { return null; }
    }

    /// <summary>
    /// Replaces any earlier stored spec: text from the first marker onward is dropped and the new
    /// JSON is appended, so annotation text before the marker is kept.
    /// </summary>
    private static void Remember(object obj, object spec)
    {
        string note = Text(Get(obj, "Annotation"));
        int index = note.IndexOf(Prefix); if (index >= 0) note = note.Substring(0, index);
        Set(obj, "Annotation", note + Prefix + Json.Serialize(spec));
    }

    /// <summary>
    /// Collects whichever members from a fixed list of convergence and result names are present and
    /// not null, plus tolerances from ConvergenceParameters.
    /// </summary>
    private static object Diagnostics(object obj)
    {
        Dictionary<string, object> result = Dict("error", Text(Get(obj, "ErrorMessage")));
        foreach (string name in new[] { "Converged", "IterationsTaken", "IterationCount", "Errors", "MaximumIterations", "MaxIterations",
                                          "InternalLoopTolerance", "ExternalLoopTolerance", "ColumnSolverConvergenceReport",
                                          "ReactionExtents", "ComponentConversions", "DeltaQ", "DeltaT" })
            if (Get(obj, name) != null) result[name] = Get(obj, name);
        if (Get(obj, "ConvergenceParameters") != null) result["tolerances"] = Scalars(Get(obj, "ConvergenceParameters"));
        return result;
    }

    /// <summary>
    /// One scalar snapshot for each reaction in the flowsheet.
    /// </summary>
    private static object ReactionData(object sim)
    {
        List<object> result = new List<object>();
        foreach (DictionaryEntry entry in (IDictionary)Get(sim, "Reactions")) result.Add(Scalars(entry.Value));
        return result;
    }

    /// <summary>
    /// Routes a model connection to column methods when some object with a column spec owns it as a
    /// feed, distillate or bottoms. The stage count is set first so feed stages exist. Spec feed
    /// stages are 1-based and are passed 0-based, e.g. stage 5 becomes 4. Every column spec visited
    /// gets its stage count set, even one that does not own the link. False leaves the link to
    /// ConnectObjects.
    /// </summary>
    private static bool ColumnConnection(object sim, Dictionary<string, object> model, Dictionary<string, object> link)
    {
        foreach (object block in (IEnumerable)model["objects"])
        {
            Dictionary<string, object> obj = Map(block);
            Dictionary<string, object> spec = Value(obj, "spec", null) as Dictionary<string, object>;
            if (spec == null || Text(spec["mode"]) != "column") continue;
            Dictionary<string, object> column = Map(spec["column"]);
            string tag = Text(obj["tag"]); object unit = Find(sim, tag); int count = Convert.ToInt32(column["stages"]);
            if (Convert.ToInt32(Get(unit, "NumberOfStages")) != count) Call(unit, "SetNumberOfStages", count);
            if (Text(link["target"]) == tag && Map(column["feed_stages"]).ContainsKey(Text(link["source"])))
            { Call(unit, "ConnectFeed", Find(sim, Text(link["source"])), Convert.ToInt32(Map(column["feed_stages"])[Text(link["source"])]) - 1); return true; }
            if (Text(link["source"]) == tag && Text(link["target"]) == Text(column["distillate_stream"]))
            { Call(unit, "ConnectDistillate", Find(sim, Text(link["target"]))); return true; }
            if (Text(link["source"]) == tag && Text(link["target"]) == Text(column["bottoms_stream"]))
            { Call(unit, "ConnectBottoms", Find(sim, Text(link["target"]))); return true; }
        }

        return false;
    }
    /// <summary>
    /// Applies a structured spec by mode and then stores it with Remember; an unknown mode is
    /// stored without effect. Column mode sets stage count, condenser type, iteration limits,
    /// tolerances, stage pressures and efficiencies, feed stages and the condenser and reboiler
    /// specs. The other modes set shortcut keys, splitter ratios, recycle tolerances or the
    /// reaction set.
    /// </summary>
    private static void Advanced(object sim, object obj, Dictionary<string, object> raw)
    {
        if (Value(raw, "spec", null) == null) return;
        Dictionary<string, object> spec = Map(raw["spec"]);
        string mode = Text(spec["mode"]);
        if (mode == "column")
        {
            Dictionary<string, object> column = Map(spec["column"]);
            int count = Convert.ToInt32(column["stages"]);
            if (Convert.ToInt32(Get(obj, "NumberOfStages")) != count) Call(obj, "SetNumberOfStages", count);
            Set(obj, "CondenserType", column["condenser"]); Call(obj, "CheckConnPos");
            Set(obj, "MaxIterations", column["maximum_iterations"]);
            Set(obj, "InternalLoopTolerance", column["solver_tolerance"]);
            Set(obj, "ExternalLoopTolerance", column["external_tolerance"]);
            IList stages = (IList)Get(obj, "Stages");
            double top = Convert.ToDouble(column["top_pressure_pa"]), bottom = Convert.ToDouble(column["bottom_pressure_pa"]);
            // Stage pressure is interpolated linearly from top to bottom, e.g. 5 stages from
            // 100000 to 120000 Pa give 100000, 105000, 110000, 115000 and 120000.
            for (int i = 0; i < stages.Count; i++) { Set(stages[i], "P", top + (bottom - top) * i / (stages.Count - 1)); Set(stages[i], "Efficiency", column["stage_efficiency"]); }
            // Feed stages are again 1-based in the spec and are passed 0-based, keyed by the feed
            // stream's internal Name.
            foreach (KeyValuePair<string, object> feed in Map(column["feed_stages"]))
                Call(obj, "SetStreamFeedStage", Text(Get(Find(sim, feed.Key), "Name")), Convert.ToInt32(feed.Value) - 1);
            IDictionary specs = (IDictionary)Get(obj, "Specs");
            // "C" reads condenser_spec and "R" reads reboiler_spec.
            foreach (string kind in new[] { "C", "R" })
            {
                Dictionary<string, object> target = Map(column[kind == "C" ? "condenser_spec" : "reboiler_spec"]);
                object value = specs[kind]; Set(value, "SType", target["type"]); Set(value, "SpecValue", target["value"]); Set(value, "SpecUnit", target["unit"]);
                if (Text(target["component"]) != "")
                {
                    Set(value, "ComponentID", target["component"]); int index = 0;
                    // ComponentIndex is the compound's position in SelectedCompounds order; a name
                    // not found leaves the index equal to the compound count.
                    foreach (DictionaryEntry entry in (IDictionary)Get(sim, "SelectedCompounds")) { if (Text(entry.Key) == Text(target["component"])) break; index++; }
                    Set(value, "ComponentIndex", index);
                }
            }

            Set(obj, "CreateSolverConvergengeReport", true);
        }
        if (mode == "shortcut")
        {
            // Condenser and boiler pressure both take the single pressure_pa value.
            Set(obj, "m_lightkey", spec["light_key"]); Set(obj, "m_heavykey", spec["heavy_key"]);
            Set(obj, "m_lightkeymolarfrac", spec["light_key_in_bottoms"]); Set(obj, "m_heavykeymolarfrac", spec["heavy_key_in_distillate"]);
            Set(obj, "m_refluxratio", spec["reflux_ratio"]); Set(obj, "m_condenserpressure", spec["pressure_pa"]); Set(obj, "m_boilerpressure", spec["pressure_pa"]);
        }
        if (mode == "split_ratios")
        {
            // The ratio list is replaced by the given values and padded with zeros to at least
            // three, e.g. [0.6, 0.4] becomes [0.6, 0.4, 0].
            IList ratios = (IList)Get(obj, "Ratios"); ratios.Clear();
            foreach (object value in (IEnumerable)spec["ratios"]) ratios.Add(Convert.ToDouble(value));
            while (ratios.Count < 3) ratios.Add(0d);
        }

        if (mode == "recycle")
        {
            object tolerances = Get(obj, "ConvergenceParameters");
            // Each tolerance key present sets its paired member of ConvergenceParameters; absent
            // keys leave the current tolerance.
            foreach (string[] pair in new[] { new[] {"temperature_tolerance_k","Temperatura"}, new[] {"pressure_tolerance_pa","Pressao"},
                                              new[] {"mass_flow_tolerance_kg_s","VazaoMassica"}, new[] {"composition_tolerance","Composicao"} })
                if (Value(spec, pair[0], null) != null) Set(tolerances, pair[1], spec[pair[0]]);
        }

        if (mode == "reaction")
        {
            string key = Text(spec["reaction_set"]);
            object set = null;
            // A set matches by key, Name or ID, and the last match in enumeration order wins.
            foreach (DictionaryEntry entry in (IDictionary)Get(sim, "ReactionSets"))
                if (Text(entry.Key) == key || Text(Get(entry.Value, "Name")) == key || Text(Get(entry.Value, "ID")) == key) set = entry.Value;
            if (set == null) throw new ArgumentException("Reaction set not found: " + key);
            Set(obj, "ReactionSetID", Get(set, "ID"));
        }

        // Stored only after every mode setting has succeeded, so a spec that throws leaves no
        // annotation record.
        Remember(obj, spec);
    }
}
