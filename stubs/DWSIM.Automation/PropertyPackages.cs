/*
 * Stand-in for DWSIM's property packages, not DWSIM itself: each package only carries its name,
 * key and, where the model has them, an empty table of binary interaction parameters.
 */
using System;
using System.Collections.Generic;

namespace DWSIM.Automation
{
    [Serializable]
    public class PropertyPackage
    {
        internal static readonly string[] Names = { "Peng-Robinson (PR)", "Soave-Redlich-Kwong (SRK)", "NRTL", "UNIQUAC", "Raoult's Law" };
        public string UniqueID { get; set; } = Guid.NewGuid().ToString();
        public string Tag { get; set; } = "";
        public string ComponentName { get; set; } = "";

        /// <summary>
        /// A new package for one of Names, tagged with that name; null for any other name.
        /// </summary>
        internal static PropertyPackage Create(string name)
        {
            Type[] types = { typeof(PengRobinsonPropertyPackage), typeof(SoaveRedlichKwongPropertyPackage), typeof(NRTLPropertyPackage),
                             typeof(UNIQUACPropertyPackage), typeof(RaoultPropertyPackage) };
            int index = Array.IndexOf(Names, name);
            PropertyPackage package = index < 0 ? null : (PropertyPackage)Activator.CreateInstance(types[index]);
            if (package != null) package.ComponentName = package.Tag = name;
            return package;
        }
    }

    /// <summary>
    /// Interactions keyed by the first compound and then the second; T holds one pair's values.
    /// </summary>
    [Serializable]
    public class InteractionTable<T>
    {
        public Dictionary<string, Dictionary<string, T>> InteractionParameters { get; } = new Dictionary<string, Dictionary<string, T>>();
    }

    [Serializable]
    public class KijInteraction
    {
        public double kij;
        public string comment = "";
    }

    [Serializable]
    public class UNIQUACInteraction
    {
        public double A12, A21, B12, B21, C12, C21;
        public string comment = "";
    }

    [Serializable]
    public class NRTLInteraction : UNIQUACInteraction
    {
        public double alpha12;
    }

    [Serializable]
    public class PengRobinsonPropertyPackage : PropertyPackage { public InteractionTable<KijInteraction> m_pr = new InteractionTable<KijInteraction>(); }

    [Serializable]
    public class SoaveRedlichKwongPropertyPackage : PropertyPackage { public InteractionTable<KijInteraction> m_srk = new InteractionTable<KijInteraction>(); }

    [Serializable]
    public class NRTLPropertyPackage : PropertyPackage { public InteractionTable<NRTLInteraction> m_uni = new InteractionTable<NRTLInteraction>(); }

    [Serializable]
    public class UNIQUACPropertyPackage : PropertyPackage { public InteractionTable<UNIQUACInteraction> m_uni = new InteractionTable<UNIQUACInteraction>(); }

    [Serializable]
    public class RaoultPropertyPackage : PropertyPackage { }
}
