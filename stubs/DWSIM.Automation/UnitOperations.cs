/*
 * Stand-in for DWSIM's unit operations, not DWSIM itself. There is no phase equilibrium, no
 * reaction and no column or separator physics: each unit combines its material inlets (mass flows
 * add, mole fractions averaged by moles, temperature by mass times heat capacity, lowest pressure)
 * and hands the result on as the plain rules below say.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DWSIM.Drawing.SkiaSharp.GraphicObjects;
using DWSIM.Streams;

namespace DWSIM.Automation
{
    /// <summary>
    /// Each unit combines its inlets in Solve, applies at most a temperature or pressure change and
    /// passes the result on. The settings of reactors, columns, recycles and vessels, which drive
    /// DWSIM's own calculation, play no part in it.
    /// </summary>
    [Serializable]
    public abstract class UnitOperation : SimulationObject
    {
        internal List<MaterialStream> Inlets() { return GraphicObject.InputConnectors.Select(Across).OfType<MaterialStream>().ToList(); }
        internal MaterialStream Outlet(int index) { return Across(GraphicObject.OutputConnectors[index]) as MaterialStream; }

        /// <summary>Units whose outlets feed this unit.</summary>
        internal IEnumerable<UnitOperation> Upstream()
        {
            return Inlets().Select(stream => stream.Across(stream.GraphicObject.InputConnectors[0]) as UnitOperation).Where(unit => unit != null);
        }

        private MaterialStream Combine(List<MaterialStream> inlets)
        {
            MaterialStream mixed = new MaterialStream { Flowsheet = Flowsheet };
            mixed.CopyFrom(inlets[0], inlets.Sum(s => s.MassFlow));
            double moles = inlets.Sum(s => s.GetMolarFlow()), heat = inlets.Sum(s => s.MassFlow * s.HeatCapacity());
            if (moles > 0)
                mixed.SetOverallComposition(Enumerable.Range(0, Flowsheet.SelectedCompounds.Count)
                    .Select(i => inlets.Sum(s => s.GetMolarFlow() * s.GetOverallComposition()[i]) / moles).ToArray());
            if (heat > 0) mixed.Temperature = inlets.Sum(s => s.MassFlow * s.HeatCapacity() * s.Temperature) / heat;
            mixed.Pressure = inlets.Min(s => s.Pressure);
            return mixed;
        }

        /// <summary>The combined feed goes to the first connected outlet; other outlets get zero flow.</summary>
        internal virtual void Calculate(MaterialStream feed)
        {
            bool first = true;
            for (int i = 0; i < GraphicObject.OutputConnectors.Count; i++)
            {
                MaterialStream outlet = Outlet(i);
                if (outlet == null) continue;
                outlet.CopyFrom(feed, first ? feed.MassFlow : 0);
                first = false;
            }
        }

        /// <summary>The unit's duty in kW, for an attached energy stream.</summary>
        private double Duty()
        {
            foreach (string name in new[] { "HeatDuty", "HeatLoss", "EnergyImb", "DeltaQ" })
                if (GetType().GetProperty(name) != null) return Convert.ToDouble(GetType().GetProperty(name).GetValue(this, null));
            return 0;
        }

        private static string State(MaterialStream stream)
        {
            return string.Join(",", new[] { stream.Temperature, stream.Pressure, stream.MassFlow }.Concat(stream.GetOverallComposition())
                .Select(value => value.ToString("G10", CultureInfo.InvariantCulture)));
        }

        /// <summary>Calculates once from the current inlets; true when an outlet changed.</summary>
        internal bool Solve()
        {
            List<MaterialStream> outlets = Enumerable.Range(0, GraphicObject.OutputConnectors.Count).Select(Outlet).Where(s => s != null).ToList();
            string before = string.Join(";", outlets.Select(State));
            Calculate(Combine(Inlets()));
            EnergyStream energy = Across(GraphicObject.EnergyConnector) as EnergyStream;
            if (energy != null) energy.EnergyFlow = Duty();
            GraphicObject.Calculated = true;
            return string.Join(";", outlets.Select(State)) != before;
        }
    }
}

namespace DWSIM.UnitOperations.UnitOperations
{
    using DWSIM.Automation;

    [Serializable]
    public class Mixer : UnitOperation { }

    [Serializable]
    public class Splitter : UnitOperation
    {
        public List<double> Ratios { get; } = new List<double> { 1, 0, 0 };

        /// <summary>Outlet i gets the feed times Ratios[i].</summary>
        internal override void Calculate(MaterialStream feed)
        {
            for (int i = 0; i < GraphicObject.OutputConnectors.Count; i++)
                if (Outlet(i) != null) Outlet(i).CopyFrom(feed, feed.MassFlow * (i < Ratios.Count ? Ratios[i] : 0));
        }
    }

    /// <summary>
    /// A unit that changes only the feed's temperature or pressure; HeatDuty is the rise in
    /// enthalpy flow, or the fall for a Cooler or an Expander.
    /// </summary>
    [Serializable]
    public abstract class DutyUnit : UnitOperation
    {
        public double HeatDuty { get; set; }

        internal abstract void Change(MaterialStream feed);

        internal override void Calculate(MaterialStream feed)
        {
            double before = feed.MassFlow * feed.GetMassEnthalpy();
            Change(feed);
            double rise = feed.MassFlow * feed.GetMassEnthalpy() - before;
            HeatDuty = GetType().Name == "Cooler" || GetType().Name == "Expander" ? -rise : rise;
            base.Calculate(feed);
        }
    }

    [Serializable]
    public class Heater : DutyUnit
    {
        /// <summary>K; the outlet keeps the feed temperature while it is not set.</summary>
        public double? OutletTemperature { get; set; }
        internal override void Change(MaterialStream feed) { if (OutletTemperature.HasValue) feed.Temperature = OutletTemperature.Value; }
    }

    [Serializable]
    public class Cooler : Heater { }

    [Serializable]
    public class Pump : DutyUnit
    {
        /// <summary>Pa; the outlet keeps the feed pressure while it is not set.</summary>
        public double? OutletPressure { get; set; }
        /// <summary>
        /// Enthalpy depends only on temperature here, so a pressure change gives a HeatDuty of 0,
        /// for example when raising a stream from 101325 to 500000 Pa. DWSIM's pumps, compressors
        /// and expanders report a nonzero duty for such a change.
        /// </summary>
        internal override void Change(MaterialStream feed) { if (OutletPressure.HasValue) feed.Pressure = OutletPressure.Value; }
    }

    [Serializable]
    public class Compressor : Pump { }

    [Serializable]
    public class Expander : Pump { }

    [Serializable]
    public class Valve : UnitOperation
    {
        /// <summary>Pa; the outlet keeps the feed pressure while it is not set.</summary>
        public double? OutletPressure { get; set; }

        /// <summary>
        /// Only the pressure changes here; DWSIM's valve keeps the enthalpy instead, so its outlet
        /// temperature can differ from the feed's.
        /// </summary>
        internal override void Calculate(MaterialStream feed)
        {
            if (OutletPressure.HasValue) feed.Pressure = OutletPressure.Value;
            base.Calculate(feed);
        }
    }

    /// <summary>
    /// The whole feed goes to the first connected outlet and DeltaQ is never computed, whereas
    /// DWSIM's vessel separates vapour from liquid.
    /// </summary>
    [Serializable]
    public class Vessel : UnitOperation { public double DeltaQ { get; set; } }

    [Serializable]
    public class Tank : UnitOperation { }

    [Serializable]
    public class HeatExchanger : UnitOperation { public double HeatLoss { get; set; } }

    [Serializable]
    public class ComponentSeparator : UnitOperation { public double EnergyImb { get; set; } }

    [Serializable]
    public class RecycleTolerances
    {
        public double Temperatura { get; set; } = 0.1;
        public double Pressao { get; set; } = 0.1;
        public double VazaoMassica { get; set; } = 0.001;
        public double Composicao { get; set; } = 0.0001;
    }

    /// <summary>
    /// Passes its feed straight on without reading the tolerances, which DWSIM's Recycle uses to
    /// converge its tear stream.
    /// </summary>
    [Serializable]
    public class Recycle : UnitOperation { public RecycleTolerances ConvergenceParameters { get; } = new RecycleTolerances(); }

    /// <summary>
    /// No reaction set is applied: the feed leaves unchanged by the first connected outlet and
    /// DeltaQ is never computed.
    /// </summary>
    [Serializable]
    public abstract class Reactor : UnitOperation
    {
        public double DeltaQ { get; set; }
        public string ReactionSetID { get; set; } = "";
    }

    [Serializable]
    public class Reactor_Conversion : Reactor { }

    [Serializable]
    public class Reactor_Equilibrium : Reactor { }

    [Serializable]
    public class ShortcutColumn : UnitOperation
    {
        public string m_lightkey = "", m_heavykey = "";
        public double m_lightkeymolarfrac, m_heavykeymolarfrac, m_refluxratio, m_condenserpressure, m_boilerpressure;
        public double m_N, m_Nmin, m_Rmin, m_Qc, m_Qb;
    }

    public enum CondenserType { Total_Condenser, Partial_Condenser, Full_Reflux }

    public enum SpecType
    {
        Product_Molar_Flow_Rate, Product_Mass_Flow_Rate, Stream_Ratio, Heat_Duty, Component_Mass_Flow_Rate,
        Component_Molar_Flow_Rate, Component_Recovery, Component_Fraction, Temperature
    }

    public enum StreamBehavior { Feed, Distillate, Bottoms }

    [Serializable]
    public class Stage
    {
        public string ID { get; set; }
        /// <summary>Pa</summary>
        public double P { get; set; } = 101325;
        public double Efficiency { get; set; } = 1;
    }

    [Serializable]
    public class ColumnSpec
    {
        public SpecType SType { get; set; }
        public double SpecValue { get; set; }
        public string SpecUnit { get; set; } = "";
        public string ComponentID { get; set; } = "";
        public int ComponentIndex { get; set; }
    }

    [Serializable]
    public class StreamInformation
    {
        public string StreamID { get; set; }
        public StreamBehavior StreamBehavior { get; set; }
        /// <summary>0-based stage</summary>
        public int AssociatedStage { get; set; }
    }

    /// <summary>
    /// Stages, specs and the column's own stream connections; feeds take the first free inlet,
    /// the distillate the first outlet and the bottoms the second.
    /// </summary>
    [Serializable]
    public abstract class Column : UnitOperation
    {
        /// <summary>
        /// Stages and specs are not used by the calculation; unlike in DWSIM, the whole feed leaves
        /// by the distillate outlet and the bottoms get zero flow.
        /// </summary>
        public List<Stage> Stages { get; } = new List<Stage>();
        public int NumberOfStages { get { return Stages.Count; } }
        public Dictionary<string, ColumnSpec> Specs { get; } = new Dictionary<string, ColumnSpec> { { "C", new ColumnSpec() }, { "R", new ColumnSpec() } };
        public Dictionary<string, StreamInformation> MaterialStreams { get; } = new Dictionary<string, StreamInformation>();
        public CondenserType CondenserType { get; set; }
        public int MaxIterations { get; set; } = 100;
        public double InternalLoopTolerance { get; set; } = 1e-4;
        public double ExternalLoopTolerance { get; set; } = 1e-4;
        public bool CreateSolverConvergengeReport { get; set; }

        protected Column() { SetNumberOfStages(12); }

        public void SetNumberOfStages(int count)
        {
            Stages.Clear();
            for (int i = 1; i <= count; i++) Stages.Add(new Stage { ID = i.ToString(CultureInfo.InvariantCulture) });
        }

        public void CheckConnPos() { GraphicObject.PositionConnectors(); }

        private void Remember(MaterialStream stream, StreamBehavior behavior, int stage)
        {
            MaterialStreams[stream.Name] = new StreamInformation { StreamID = stream.Name, StreamBehavior = behavior, AssociatedStage = stage };
        }

        public void ConnectFeed(MaterialStream stream, int stage)
        {
            ConnectorLine.Connect(stream.GraphicObject, 0, false, GraphicObject, -1, false);
            Remember(stream, StreamBehavior.Feed, stage);
        }

        public void ConnectDistillate(MaterialStream stream)
        {
            ConnectorLine.Connect(GraphicObject, 0, false, stream.GraphicObject, 0, false);
            Remember(stream, StreamBehavior.Distillate, 0);
        }

        public void ConnectBottoms(MaterialStream stream)
        {
            ConnectorLine.Connect(GraphicObject, 1, false, stream.GraphicObject, 0, false);
            Remember(stream, StreamBehavior.Bottoms, NumberOfStages - 1);
        }

        public void SetStreamFeedStage(string name, int stage)
        {
            if (!MaterialStreams.ContainsKey(name)) Remember((MaterialStream)Flowsheet.SimulationObjects[name], StreamBehavior.Feed, stage);
            MaterialStreams[name].AssociatedStage = stage;
        }
    }

    [Serializable]
    public class DistillationColumn : Column
    {
        public double ReboilerDuty { get; set; }
        public double CondenserDuty { get; set; }
    }

    [Serializable]
    public class AbsorptionColumn : Column { }

    [Serializable]
    public class ReboiledAbsorber : Column { }

    [Serializable]
    public class RefluxedAbsorber : Column { }
}
