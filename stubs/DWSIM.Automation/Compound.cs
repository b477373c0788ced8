/*
 * Stand-in for DWSIM's compound data, not DWSIM itself: a small table of common compounds with
 * real molar weights, ideal-gas enthalpies of formation at 25 °C and one constant heat capacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DWSIM.Automation
{
    [Serializable]
    public class Compound
    {
        public string Name { get; set; }
        public string CAS_Number { get; set; }
        public string Formula { get; set; }
        /// <summary>g/mol</summary>
        public double Molar_Weight { get; set; }
        /// <summary>Element symbol to atoms per molecule, read from the formula.</summary>
        public Dictionary<string, int> Elements { get; set; } = new Dictionary<string, int>();
        /// <summary>kJ/kg</summary>
        public double IG_Enthalpy_of_Formation_25C { get; set; }
        /// <summary>kJ/(kg K), taken as constant</summary>
        public double HeatCapacity { get; set; }

        private Compound(string name, string cas, string formula, double molarWeight, double formationKjPerMol, double heatCapacity)
        {
            Name = name; CAS_Number = cas; Formula = formula; Molar_Weight = molarWeight; HeatCapacity = heatCapacity;
            IG_Enthalpy_of_Formation_25C = formationKjPerMol * 1000 / molarWeight;
            foreach (Match match in Regex.Matches(formula, "([A-Z][a-z]?)([0-9]*)"))
            {
                int atoms = match.Groups[2].Value == "" ? 1 : int.Parse(match.Groups[2].Value);
                Elements[match.Groups[1].Value] = (Elements.ContainsKey(match.Groups[1].Value) ? Elements[match.Groups[1].Value] : 0) + atoms;
            }
        }

        /// <summary>
        /// Name, CAS number, formula, molar weight (g/mol), ideal-gas enthalpy of formation at 25 °C
        /// (kJ/mol) and heat capacity near 25 °C in the usual state (kJ/(kg K)).
        /// </summary>
        internal static Dictionary<string, Compound> Table()
        {
            return new[] {
                new Compound("Water", "7732-18-5", "H2O", 18.015, -241.826, 4.18),
                new Compound("Methanol", "67-56-1", "CH4O", 32.042, -200.94, 2.53),
                new Compound("Ethanol", "64-17-5", "C2H6O", 46.069, -234.95, 2.44),
                new Compound("Hydrogen", "1333-74-0", "H2", 2.016, 0, 14.30),
                new Compound("Oxygen", "7782-44-7", "O2", 31.999, 0, 0.918),
                new Compound("Nitrogen", "7727-37-9", "N2", 28.014, 0, 1.040),
                new Compound("Methane", "74-82-8", "CH4", 16.043, -74.87, 2.22),
                new Compound("Ethane", "74-84-0", "C2H6", 30.070, -83.82, 1.75),
                new Compound("Propane", "74-98-6", "C3H8", 44.097, -104.68, 1.67),
                new Compound("Carbon monoxide", "630-08-0", "CO", 28.010, -110.53, 1.04),
                new Compound("Carbon dioxide", "124-38-9", "CO2", 44.010, -393.51, 0.846),
                new Compound("Ammonia", "7664-41-7", "NH3", 17.031, -45.90, 2.09),
                new Compound("Benzene", "71-43-2", "C6H6", 78.114, 82.93, 1.74),
                new Compound("Toluene", "108-88-3", "C7H8", 92.141, 50.17, 1.70),
                new Compound("N-hexane", "110-54-3", "C6H14", 86.178, -166.9, 2.26),
            }.ToDictionary(c => c.Name);
        }
    }
}
