// Stand-in for WMI (System.Management), which these machines lack: it answers WQL queries from the
// JSON repository file named by WMI_REPOSITORY, { "<namespace>": { "<Class>": [ { ... } ] } }.
// With WMI_REPOSITORY unset there are no instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            // "\\.\root\StandardCimv2" names the namespace root\StandardCimv2 on this machine.
            Namespace = Regex.Replace(path, @"^\\\\[^\\]+\\", "");
        }

        internal string Namespace { get; private set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        internal string QueryString { get; private set; }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            Properties = properties;
        }

        internal Dictionary<string, object> Properties { get; private set; }

        // A property that the instance lacks reads as null.
        public object this[string propertyName]
        {
            get { return Repository.Find(Properties, propertyName); }
        }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }

        // The related instances of a class are those in the property named after that class.
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(Repository.Instances(Repository.Find(Properties, relatedClass)));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(IEnumerable<Dictionary<string, object>> instances)
        {
            this.instances = instances.Select(value => new ManagementObject(value)).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Only conditions of the forms Name = 'text', Name &lt;&gt; 'text', Name = TRUE or FALSE
        /// and Name IS NOT NULL, joined by AND, are read here; WQL also has OR, LIKE, numeric
        /// comparisons and more, which this stub rejects as invalid.
        /// </summary>
        private static readonly Regex Condition = new Regex(@"\G\s*(\w+)\s*(?:(=|<>)\s*'((?:[^'\\]|\\.)*)'|=\s*(TRUE|FALSE)\b|(IS\s+NOT\s+NULL)\b)\s*(?:AND\b|$)", RegexOptions.IgnoreCase);
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope.Namespace;
            this.query = query.QueryString;
        }

        public ManagementObjectCollection Get()
        {
            var select = Select.Match(query);
            if (!select.Success)
            {
                // WMI reports an invalid query with a ManagementException, while this stub throws
                // ArgumentException.
                throw new ArgumentException("Invalid query: " + query);
            }

            var conditions = new List<Match>();
            if (select.Groups[3].Success)
            {
                var where = select.Groups[3].Value;
                var position = 0;
                for (var match = Condition.Match(where); match.Success && position < where.Length; match = Condition.Match(where, position))
                {
                    conditions.Add(match);
                    position = match.Index + match.Length;
                }
                if (position < where.Length)
                {
                    throw new ArgumentException("Invalid query: " + query);
                }
            }

            var names = select.Groups[1].Value.Trim() == "*" ? null : select.Groups[1].Value.Split(',').Select(name => name.Trim()).ToList();
            var found = Repository.Instances(Repository.Find(Repository.Find(Repository.Load(), scope) as Dictionary<string, object>, select.Groups[2].Value))
                .Where(instance => conditions.All(condition => Matches(instance, condition)))
                .Select(instance => names == null ? instance : instance.Where(pair => names.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(pair => pair.Key, pair => pair.Value));
            return new ManagementObjectCollection(found);
        }

        // Text is compared ignoring case, as WQL does; a missing property meets only no condition.
        private static bool Matches(Dictionary<string, object> instance, Match condition)
        {
            var value = Repository.Find(instance, condition.Groups[1].Value);
            if (condition.Groups[5].Success)
            {
                return value != null;
            }
            if (condition.Groups[4].Success)
            {
                return value is bool && (bool)value == string.Equals(condition.Groups[4].Value, "TRUE", StringComparison.OrdinalIgnoreCase);
            }

            var text = Regex.Replace(condition.Groups[3].Value, @"\\(.)", "$1");
            var equal = string.Equals(Convert.ToString(value), text, StringComparison.OrdinalIgnoreCase);
            return value != null && equal == (condition.Groups[2].Value == "=");
        }

        public void Dispose()
        {
        }
    }

    internal static class Repository
    {
        internal static Dictionary<string, object> Load()
        {
            var path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path))
            {
                return new Dictionary<string, object>();
            }
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        // The instances that a class or related-class entry holds; none where it holds no array.
        internal static IEnumerable<Dictionary<string, object>> Instances(object entry)
        {
            return (entry as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>();
        }

        // Namespaces, classes and properties are named ignoring case, as in WMI.
        internal static object Find(Dictionary<string, object> values, string name)
        {
            return values == null ? null : values.Where(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Value).FirstOrDefault();
        }
    }
}
