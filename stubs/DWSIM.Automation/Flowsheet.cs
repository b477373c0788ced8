/*
 * Stand-in for DWSIM's flowsheet, not DWSIM itself: it holds compounds, property packages,
 * reactions, objects with their graphics and connections, and runs the plain calculation that
 * CalculateFlowsheet4 asks for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DWSIM.Drawing.SkiaSharp;
using DWSIM.Drawing.SkiaSharp.GraphicObjects;
using DWSIM.Streams;

namespace DWSIM.Automation
{
    /// <summary>
    /// Holds the flowsheet's collections and runs its calculation, but unlike in DWSIM, where the
    /// chosen property package and reactions shape the results, Calculate never reads
    /// PropertyPackages, Reactions or ReactionSets, so neither changes any number.
    /// </summary>
    [Serializable]
    public class Flowsheet
    {
        /// <summary>Material inlets, outlets and whether there is an energy connector, by class name.</summary>
        private static readonly Dictionary<string, int[]> Ports = new Dictionary<string, int[]> {
            { "MaterialStream", new[] { 1, 1, 0 } }, { "EnergyStream", new[] { 1, 1, 0 } }, { "Mixer", new[] { 6, 1, 0 } },
            { "Splitter", new[] { 1, 3, 0 } }, { "Heater", new[] { 1, 1, 1 } }, { "Cooler", new[] { 1, 1, 1 } },
            { "Pump", new[] { 1, 1, 1 } }, { "Compressor", new[] { 1, 1, 1 } }, { "Expander", new[] { 1, 1, 1 } },
            { "Valve", new[] { 1, 1, 0 } }, { "Vessel", new[] { 6, 3, 1 } }, { "Tank", new[] { 1, 1, 0 } },
            { "HeatExchanger", new[] { 2, 2, 0 } }, { "ShortcutColumn", new[] { 1, 2, 0 } }, { "DistillationColumn", new[] { 10, 2, 0 } },
            { "AbsorptionColumn", new[] { 10, 2, 0 } }, { "ReboiledAbsorber", new[] { 10, 2, 0 } }, { "RefluxedAbsorber", new[] { 10, 2, 0 } },
            { "ComponentSeparator", new[] { 3, 2, 1 } }, { "Recycle", new[] { 1, 1, 0 } },
            { "Reactor_Conversion", new[] { 1, 2, 1 } }, { "Reactor_Equilibrium", new[] { 1, 2, 1 } } };

        public Dictionary<string, SimulationObject> SimulationObjects { get; } = new Dictionary<string, SimulationObject>();
        public Dictionary<string, GraphicObject> GraphicObjects { get; } = new Dictionary<string, GraphicObject>();
        public Dictionary<string, Compound> AvailableCompounds { get; } = Compound.Table();
        public Dictionary<string, Compound> SelectedCompounds { get; } = new Dictionary<string, Compound>();
        public Dictionary<string, PropertyPackage> PropertyPackages { get; } = new Dictionary<string, PropertyPackage>();
        public Dictionary<string, Reaction> Reactions { get; } = new Dictionary<string, Reaction>();
        public Dictionary<string, ReactionSet> ReactionSets { get; } = new Dictionary<string, ReactionSet>();
        public Dictionary<string, object> ExtraProperties { get; } = new Dictionary<string, object>();
        public bool Solved { get; set; }
        public string ErrorMessage { get; set; } = "";

        public void AddCompound(string name)
        {
            if (!AvailableCompounds.ContainsKey(name)) throw new ArgumentException("Compound not available: " + name);
            SelectedCompounds[name] = AvailableCompounds[name];
        }

        /// <summary>
        /// Only the five names in PropertyPackage.Names are offered, far fewer than DWSIM lists.
        /// </summary>
        public List<string> GetAvailablePropertyPackages() { return PropertyPackage.Names.ToList(); }

        public PropertyPackage CreateAndAddPropertyPackage(string name)
        {
            PropertyPackage package = PropertyPackage.Create(name);
            if (package != null) PropertyPackages[package.UniqueID] = package;
            return package;
        }

        public SimulationObject AddObject(ObjectType type, int x, int y, string tag)
        {
            string className = type == ObjectType.OT_Recycle ? "Recycle" : type.ToString().Replace("RCT_", "Reactor_");
            if (!Ports.ContainsKey(className)) throw new ArgumentException("Not a simulation object type: " + type);
            SimulationObject obj = (SimulationObject)Activator.CreateInstance(GetType().Assembly.GetTypes().Single(t => t.Name == className));
            int[] ports = Ports[className];
            obj.Name = className + "-" + Guid.NewGuid().ToString("N");
            obj.Flowsheet = this;
            obj.GraphicObject = new GraphicObject(type, ports[0], ports[1], ports[2] == 1) { Name = obj.Name, Tag = tag, X = x, Y = y };
            obj.GraphicObject.PositionConnectors();
            SimulationObjects[obj.Name] = obj;
            GraphicObjects[obj.Name] = obj.GraphicObject;
            return obj;
        }

        /// <summary>
        /// Joins an outlet of one graphic to an inlet of another (-1: the first free one); an
        /// energy stream attaches at the unit's energy connector instead.
        /// </summary>
        public void ConnectObjects(GraphicObject from, GraphicObject to, int fromPort, int toPort)
        {
            bool fromEnergy = to.ObjectType == ObjectType.EnergyStream && from.EnergyConnector != null;
            bool toEnergy = from.ObjectType == ObjectType.EnergyStream && to.EnergyConnector != null;
            ConnectorLine.Connect(from, fromEnergy ? 0 : fromPort, fromEnergy, to, toEnergy ? 0 : toPort, toEnergy);
        }

        public Reaction CreateConversionReaction(string name, string description, Dictionary<string, double> compounds,
                                                 string baseCompound, string phase, string conversion)
        {
            return new Reaction { Name = name, Description = description, ReactionType = ReactionType.Conversion, Components = compounds,
                                  BaseReactant = baseCompound, ReactionPhase = phase, Expression = conversion };
        }

        public Reaction CreateEquilibriumReaction(string name, string description, Dictionary<string, double> compounds, string baseCompound,
                                                  string phase, string basis, string units, double approach, string expression)
        {
            return new Reaction { Name = name, Description = description, ReactionType = ReactionType.Equilibrium, Components = compounds,
                                  BaseReactant = baseCompound, ReactionPhase = phase, ReactionBasis = basis, ReactionUnits = units,
                                  Approach = approach, Expression = expression };
        }

        public void AddReaction(Reaction reaction) { Reactions[reaction.ID] = reaction; }

        public Reaction GetReaction(string name)
        {
            Reaction reaction = Reactions.Values.FirstOrDefault(r => r.Name == name);
            if (reaction == null) throw new ArgumentException("Reaction not found: " + name);
            return reaction;
        }

        public ReactionSet CreateReactionSet(string name, string description) { return new ReactionSet { Name = name, Description = description }; }

        public void AddReactionSet(ReactionSet set) { ReactionSets[set.ID] = set; }

        public void AddReactionToSet(string reactionID, string setID, bool active, int rank)
        {
            ReactionSets[setID].Reactions[reactionID] = new ReactionSetEntry { ReactionID = reactionID, IsActive = active, Rank = rank };
        }

        /// <summary>The id with its words apart, e.g. "OutletTemperature" gives "Outlet Temperature".</summary>
        public string GetTranslatedString(string id) { return Regex.Replace(id, "(?<=[a-z])(?=[A-Z])", " "); }

        public GraphicsSurface GetSurface() { return new GraphicsSurface(GraphicObjects.Values); }

        /// <summary>
        /// Calculates the units in flow order, in passes until no outlet changes (at most 50). A
        /// unit with no material inlet is not calculated and its error is returned.
        /// </summary>
        internal List<Exception> Calculate()
        {
            List<Exception> errors = new List<Exception>();
            List<UnitOperation> pending = new List<UnitOperation>(), ordered = new List<UnitOperation>();
            foreach (UnitOperation unit in SimulationObjects.Values.OfType<UnitOperation>())
            {
                unit.GraphicObject.Calculated = false;
                unit.ErrorMessage = unit.Inlets().Count > 0 ? "" : "No material inlet connected to " + unit.GraphicObject.Tag;
                if (unit.ErrorMessage == "") pending.Add(unit);
                else errors.Add(new InvalidOperationException(unit.ErrorMessage));
            }
            while (pending.Count > 0)
            {
                // A unit whose upstream units are all placed comes next; in a loop, the first left.
                UnitOperation next = pending.FirstOrDefault(unit => !unit.Upstream().Any(pending.Contains)) ?? pending[0];
                ordered.Add(next);
                pending.Remove(next);
            }
            // DWSIM converges loops through the Recycle blocks' tolerances; here every unit is
            // recalculated in whole passes until the outlet states, compared at ten significant
            // digits, stop changing. If the 50 passes run out first, the results stay as they are
            // and Solved still depends only on missing inlets.
            for (int pass = 0; pass < 50; pass++)
            {
                bool changed = false;
                foreach (UnitOperation unit in ordered) changed |= unit.Solve();
                if (!changed) break;
            }
            foreach (SimulationObject stream in SimulationObjects.Values.Where(obj => !(obj is UnitOperation)))
            {
                UnitOperation source = stream.Across(stream.GraphicObject.InputConnectors[0]) as UnitOperation;
                UnitOperation target = stream.Across(stream.GraphicObject.OutputConnectors[0]) as UnitOperation;
                stream.GraphicObject.Calculated = stream is MaterialStream ? source == null || source.GraphicObject.Calculated
                    : (source ?? target) != null && (source ?? target).GraphicObject.Calculated;
            }
            Solved = errors.Count == 0;
            ErrorMessage = string.Join("; ", errors.Select(e => e.Message));
            return errors;
        }
    }
}
