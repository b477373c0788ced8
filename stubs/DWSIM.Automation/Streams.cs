/*
 * Stand-in for DWSIM's material and energy streams, not DWSIM itself. A material stream holds
 * temperature, pressure, mass flow and mole fractions in the order of the selected compounds;
 * its enthalpy is the constant heat capacity times (T - 298.15 K).
 */
using System;
using System.Linq;

namespace DWSIM.Streams
{
    [Serializable]
    public class MaterialStream : DWSIM.Automation.SimulationObject
    {
        private double[] fractions = new double[0];
        /// <summary>K</summary>
        public double Temperature { get; set; } = 298.15;
        /// <summary>Pa</summary>
        public double Pressure { get; set; } = 101325;
        /// <summary>kg/s</summary>
        public double MassFlow { get; set; }

        public double GetTemperature() { return Temperature; }
        public void SetTemperature(double value) { Temperature = value; }
        public double GetPressure() { return Pressure; }
        public void SetPressure(double value) { Pressure = value; }
        public double GetMassFlow() { return MassFlow; }
        public void SetMassFlow(double value) { MassFlow = value; }
        public string[] GetCompoundNames() { return Flowsheet.SelectedCompounds.Keys.ToArray(); }

        /// <summary>
        /// The mole fractions set last, or an even split when they do not match the selected compounds.
        /// </summary>
        public double[] GetOverallComposition()
        {
            int count = Flowsheet.SelectedCompounds.Count;
            return fractions.Length == count ? (double[])fractions.Clone() : Enumerable.Repeat(1.0 / count, count).ToArray();
        }

        public void SetOverallComposition(double[] values) { fractions = (double[])values.Clone(); }

        /// <summary>Each compound's mole fraction times its molar weight (g/mol); they add up to the mixture's molar weight.</summary>
        private double[] WeightedMoles()
        {
            double[] x = GetOverallComposition();
            return Flowsheet.SelectedCompounds.Values.Select((c, i) => x[i] * c.Molar_Weight).ToArray();
        }

        private double[] MassFractions()
        {
            double[] weights = WeightedMoles();
            double total = weights.Sum();
            return weights.Select(w => total == 0 ? 0 : w / total).ToArray();
        }

        /// <summary>mol/s</summary>
        public double GetMolarFlow()
        {
            double molarWeight = WeightedMoles().Sum();
            return molarWeight == 0 ? 0 : MassFlow / molarWeight * 1000;
        }

        /// <summary>kJ/(kg K), mass-weighted</summary>
        internal double HeatCapacity()
        {
            double[] w = MassFractions();
            return Flowsheet.SelectedCompounds.Values.Select((c, i) => w[i] * c.HeatCapacity).Sum();
        }

        /// <summary>kJ/kg</summary>
        public double GetMassEnthalpy() { return HeatCapacity() * (Temperature - 298.15); }

        /// <summary>kg/s</summary>
        public double GetCompoundMassFlow(string name)
        {
            int index = Array.IndexOf(GetCompoundNames(), name);
            if (index < 0) throw new ArgumentException("Compound not selected: " + name);
            return MassFlow * MassFractions()[index];
        }

        /// <summary>Takes the state of another stream with the given mass flow.</summary>
        internal void CopyFrom(MaterialStream other, double massFlow)
        {
            Temperature = other.Temperature; Pressure = other.Pressure; MassFlow = massFlow;
            fractions = other.GetOverallComposition();
        }
    }

    [Serializable]
    public class EnergyStream : DWSIM.Automation.SimulationObject
    {
        /// <summary>kW</summary>
        public double EnergyFlow { get; set; }
    }
}
