// Stand-in for the LumenWorks CSV reader (LumenWorks.Framework.IO.Csv.CsvReader), which no
// package registry here serves. It has only the members that clsDawa calls and hands the parsing
// on to CsvHelper.
using System;
using System.Globalization;
using System.IO;
using CsvHelper;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        private readonly CsvParser parser;
        private readonly string[] headers;
        private string[] record;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            // Values are passed on as CsvHelper reads them, with no trimming around unquoted
            // fields, which the LumenWorks reader does by default.
            parser = new CsvParser(reader, CultureInfo.InvariantCulture);
            if (hasHeaders && parser.Read())
            {
                headers = parser.Record;
            }
        }

        public bool ReadNextRecord()
        {
            if (!parser.Read()) return false;
            record = parser.Record;
            return true;
        }

        public string[] GetFieldHeaders()
        {
            return headers;
        }

        public int FieldCount
        {
            get { return headers != null ? headers.Length : record.Length; }
        }

        public string this[int field]
        {
            get { return record[field]; }
        }

        public string this[string field]
        {
            get
            {
                int i = Array.IndexOf(headers, field);
                if (i < 0) throw new ArgumentException("'" + field + "' field header not found.", "field");
                return record[i];
            }
        }

        public void Dispose()
        {
            parser.Dispose();
        }
    }
}
