/*
 * Stand-in for DWSIM's reactions and reaction sets, not DWSIM itself: they store what the runner
 * sets; the stand-in's calculation does not react anything.
 */
using System;
using System.Collections.Generic;

namespace DWSIM.Automation
{
    public enum ReactionType { Conversion, Equilibrium }

    public enum KExpressionType { Constant, Expression, Gibbs }

    [Serializable]
    public class Reaction
    {
        public string ID { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public string Description { get; set; }
        public ReactionType ReactionType { get; set; }
        /// <summary>Compound name to coefficient, reactants negative.</summary>
        public Dictionary<string, double> Components { get; set; }
        public string BaseReactant { get; set; }
        public string ReactionPhase { get; set; }
        /// <summary>The conversion (%) of a conversion reaction, or the K expression of an equilibrium one.</summary>
        public string Expression { get; set; }
        public string ReactionBasis { get; set; } = "";
        public string ReactionUnits { get; set; } = "";
        public double Approach { get; set; }
        public KExpressionType KExprType { get; set; }
        public double ConstantKeqValue { get; set; }
        public double Tmin { get; set; }
        public double Tmax { get; set; }
    }

    [Serializable]
    public class ReactionSetEntry
    {
        public string ReactionID { get; set; }
        public bool IsActive { get; set; }
        public int Rank { get; set; }
    }

    [Serializable]
    public class ReactionSet
    {
        public string ID { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Entries keyed by reaction ID.</summary>
        public Dictionary<string, ReactionSetEntry> Reactions { get; } = new Dictionary<string, ReactionSetEntry>();
    }
}
