/*
 * Pairs a work item type name with its XML definition document; both can be replaced after
 * construction.
 */
using System.Xml;

namespace WITD
{
    public class ImportableWIT
    {
        private string _name;
        private XmlDocument _definition;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public XmlDocument Definition
        {
            get { return _definition; }
            set { _definition = value; }
        }

        public ImportableWIT(string newName, XmlDocument newDefinition)
        {
            _name = newName;
            _definition = newDefinition;
        }
    }
}
