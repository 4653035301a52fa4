// Stand-in for System.Management (WMI) off Windows, where Mono's assembly throws NotImplementedException.
// It holds only the members the installer calls and evaluates the installer's WQL,
//   SELECT <*|Prop> FROM <Class> [WHERE <Prop> = <value|'value'>]
// against <Class>.tsv in the working directory: first line the property names, one instance a line,
// tab-separated, an empty cell a null value, a missing file a class with no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        string m_Query;

        public ManagementObjectSearcher(string Query)
        {
            m_Query = Query;
        }

        /// <summary>
        /// Scope is ignored in this stub, unlike the real class, which runs the query in the WMI
        /// namespace that Scope names.
        /// </summary>
        public ManagementObjectSearcher(string Scope, string Query)
        {
            m_Query = Query;
        }

        public ManagementObjectCollection Get()
        {
            Match Wql = Regex.Match(m_Query, @"^\s*SELECT\s+(\*|\w+)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'([^']*)'|(\S+)))?\s*$", RegexOptions.IgnoreCase);
            if (!Wql.Success)
                throw new ArgumentException("Invalid query: " + m_Query);

            List<ManagementObject> Instances = new List<ManagementObject>();
            string TableFile = Wql.Groups[2].Value + ".tsv";
            if (!File.Exists(TableFile))
                return new ManagementObjectCollection(Instances);

            string[] Lines = File.ReadAllLines(TableFile);
            string[] Names = Lines[0].Split('\t');
            foreach (string Line in Lines.Skip(1).Where(L => L != ""))
            {
                string[] Cells = Line.Split('\t');
                PropertyDataCollection Properties = new PropertyDataCollection();
                for (int i = 0; i < Names.Length; i++)
                    Properties.Add(Names[i], (i < Cells.Length && Cells[i] != "") ? Cells[i] : null);

                if (Wql.Groups[3].Success)
                {
                    string Wanted = Wql.Groups[4].Success ? Wql.Groups[4].Value : Wql.Groups[5].Value;
                    object Value = Properties[Wql.Groups[3].Value].Value;
                    if (Value == null || !string.Equals((string)Value, Wanted, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                if (Wql.Groups[1].Value != "*")
                {
                    PropertyData Selected = Properties[Wql.Groups[1].Value];
                    Properties = new PropertyDataCollection();
                    Properties.Add(Selected.Name, Selected.Value);
                }
                Instances.Add(new ManagementObject(Properties));
            }
            return new ManagementObjectCollection(Instances);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        List<ManagementObject> m_Instances;

        internal ManagementObjectCollection(List<ManagementObject> Instances)
        {
            m_Instances = Instances;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Instances.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties { get; private set; }

        internal ManagementObject(PropertyDataCollection Properties)
        {
            this.Properties = Properties;
        }

        public object this[string PropertyName]
        {
            // An unknown property name throws KeyNotFoundException from the dictionary, unlike
            // System.Management, which throws ManagementException.
            get { return Properties[PropertyName].Value; }
        }
    }

    public class PropertyDataCollection
    {
        Dictionary<string, PropertyData> m_Properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string Name, object Value)
        {
            m_Properties[Name] = new PropertyData { Name = Name, Value = Value };
        }

        public PropertyData this[string PropertyName]
        {
            get { return m_Properties[PropertyName]; }
        }
    }

    public class PropertyData
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }
}
