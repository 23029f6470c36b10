// Stand-in for WMI (System.Management) on machines without Windows. A WQL query on
// Win32_NTLogEvent is answered from the tab-separated event log named by WMI_EVENTLOG, one event
// a line, in the order the query returns them: RecordNumber, EventCode, EventIdentifier,
// TimeGenerated (WMI datetime), User, Message.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        internal string QueryString;

        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class ManagementObject
    {
        internal Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // Every property comes back as a string, unlike WMI, which gives typed values such as
            // integers for EventCode and RecordNumber; an unknown name throws KeyNotFoundException
            // rather than ManagementException.
            get { return Properties[propertyName]; }
        }
    }

    public class ManagementObjectSearcher
    {
        static string[] columns = { "RecordNumber", "EventCode", "EventIdentifier", "TimeGenerated", "User", "Message" };
        SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        public List<ManagementObject> Get()
        {
            List<ManagementObject> records = new List<ManagementObject>();
            Match m = Regex.Match(query.QueryString, @"\bfrom\s+(\w+)(?:\s+where\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Groups[1].Value.Equals("Win32_NTLogEvent", StringComparison.OrdinalIgnoreCase))
            {
                // A query on any other class gives an empty list, whereas WMI would query that
                // class.
                return records;
            }
            string[] conditions = m.Groups[2].Success ? Regex.Split(m.Groups[2].Value, @"\s+and\s+", RegexOptions.IgnoreCase) : new string[0];
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("WMI_EVENTLOG")))
            {
                string[] fields = line.Split('\t');
                ManagementObject record = new ManagementObject();
                for (int i = 0; i < columns.Length; i++)
                {
                    record.Properties[columns[i]] = fields[i];
                }
                if (conditions.All(c => Meets(record, c)))
                {
                    records.Add(record);
                }
            }
            return records;
        }

        static bool Meets(ManagementObject record, string condition)
        {
            // Only =, < and > joined by AND are understood, a subset of WQL.
            Match m = Regex.Match(condition, @"^\s*(\w+)\s*([=<>])\s*(?:'(.*)'|(\S+))\s*$");
            string property = m.Groups[1].Value;
            string actual = record.Properties[property];
            int compared;
            if (property.Equals("TimeGenerated", StringComparison.OrdinalIgnoreCase))
            {
                compared = ToTime(actual).CompareTo(ToTime(m.Groups[3].Value));
            }
            else if (m.Groups[4].Success)
            {
                compared = decimal.Parse(actual, CultureInfo.InvariantCulture).CompareTo(decimal.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture));
            }
            else
            {
                compared = string.Compare(actual, m.Groups[3].Value, StringComparison.OrdinalIgnoreCase);
            }
            string op = m.Groups[2].Value;
            return op == "=" ? compared == 0 : op == "<" ? compared < 0 : compared > 0;
        }

        // WMI datetime (yyyyMMddHHmmss.ffffff+UUU) or yyyy-MM-dd HH:mm:ss
        static DateTime ToTime(string text)
        {
            return DateTime.ParseExact(text.Length > 19 ? text.Substring(0, 14) : text, new[] { "yyyyMMddHHmmss", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
