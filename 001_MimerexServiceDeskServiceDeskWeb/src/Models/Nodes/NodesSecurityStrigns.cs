/*
 * Pairs a node name with a class name, to label a right and to compare labels by value. ToString
 * formats them as a "label: value" string, and Equals and GetHashCode use both strings so equal
 * pairs match in hashed collections.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes
{
    public class NodesSecurityStrigns
    {
        public string NodeName { get; set; }

        public string ClassName { get; set; }

        public override string ToString()
        {
            // With no node name, the label shows the localized node-kind text and then the class
            // name; otherwise it shows class and node, for example "Computer: PC-01".
            var reg1 = string.IsNullOrEmpty(NodeName) ? Localization.KindNodes : ClassName;
            var reg2 = string.IsNullOrEmpty(NodeName) ? ClassName : NodeName;

            return $"{reg1}: {reg2}";
        }

        public override bool Equals(object obj)
        {
            // Compares both names with ordinal string equality; any other object type is not
            // equal.
            if (obj is NodesSecurityStrigns)
            {
                var nstrigns = obj as NodesSecurityStrigns;
                return nstrigns != null
                    && ClassName == nstrigns.ClassName
                    && NodeName == nstrigns.NodeName;
            }
            return false;
        }

        public override int GetHashCode()
        {
            var hashCode = -1753462790;
            // EqualityComparer<string>.Default gives null names a fixed hash, so null names hash
            // without error, and the hash uses the same two fields as Equals.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(NodeName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ClassName);

            return hashCode;
        }
    }
}
