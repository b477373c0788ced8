/*
 * Stand-in for DWSIM's simulation objects, not DWSIM itself: the members every object shares, and
 * property access by id, where an id is simply the name of one of the object's numeric members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DWSIM.Drawing.SkiaSharp.GraphicObjects;

namespace DWSIM.Automation
{
    [Serializable]
    public abstract class SimulationObject
    {
        private static readonly string[][] Units = {
            new[] { "Temperature", "K" }, new[] { "DeltaT", "K" }, new[] { "Pressure", "Pa" }, new[] { "MassFlow", "kg/s" },
            new[] { "Duty", "kW" }, new[] { "HeatLoss", "kW" }, new[] { "EnergyImb", "kW" }, new[] { "DeltaQ", "kW" }, new[] { "EnergyFlow", "kW" } };

        public string Name { get; set; }
        public GraphicObject GraphicObject { get; set; }
        public string Annotation { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
        public PropertyPackage PropertyPackage { get; set; }
        internal Flowsheet Flowsheet;

        private IEnumerable<PropertyInfo> Numeric()
        {
            return GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0
                && new[] { typeof(double), typeof(int) }.Contains(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
        }

        /// <summary>
        /// "ALL" lists every numeric member; "RW" and "WR" the writable ones, "RO" the others.
        /// </summary>
        public string[] GetProperties(string kind)
        {
            return Numeric().Where(p => kind == "ALL" || p.CanWrite == (kind != "RO")).Select(p => p.Name).ToArray();
        }

        private PropertyInfo Member(string id)
        {
            PropertyInfo property = Numeric().FirstOrDefault(p => p.Name == id);
            if (property == null) throw new ArgumentException("Unknown property " + id + " of " + GraphicObject.Tag);
            return property;
        }

        public object GetPropertyValue(string id, string units) { return Member(id).GetValue(this, null); }

        public string GetPropertyUnit(string id, string units)
        {
            Member(id);
            return Units.Where(unit => id.Contains(unit[0])).Select(unit => unit[1]).FirstOrDefault() ?? "";
        }

        public string GetPropertyDescription(string id) { return id; }

        public bool SetPropertyValue(string id, object value)
        {
            PropertyInfo property = Numeric().FirstOrDefault(p => p.Name == id && p.CanWrite);
            if (property == null || value == null) return false;
            property.SetValue(this, Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, CultureInfo.InvariantCulture), null);
            return true;
        }

        /// <summary>
        /// The simulation object at the other end of a connector, or null when it is not attached.
        /// </summary>
        internal SimulationObject Across(ConnectionPoint port)
        {
            if (port == null || !port.IsAttached) return null;
            ConnectorLine line = port.AttachedConnector;
            return Flowsheet.SimulationObjects[(line.AttachedFrom == GraphicObject ? line.AttachedTo : line.AttachedFrom).Name];
        }
    }
}
