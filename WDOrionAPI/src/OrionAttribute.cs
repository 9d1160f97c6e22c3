using System;

namespace WDOrionAPI
{
    /// <summary>
    /// Orion attribute, carrying an identifier for the class or struct it marks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public class OrionAttribute : Attribute
    {
        /// <summary>
        /// This is set once, from the constructor argument. AllowMultiple lets one type carry
        /// several IDs.
        /// </summary>
        internal readonly string ID;
        public OrionAttribute(string id) { ID = id; }
    }
}
