// Stand-in for the LumenWorks CSV reader (not served by the NuGet registry here), holding only
// the members that XmlUpdateFromCSV calls. The parsing itself is handed on to the framework's
// Microsoft.VisualBasic.FileIO.TextFieldParser.
using System;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        TextFieldParser parser;
        string[] headers;
        string[] record;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            parser = new TextFieldParser(reader);
            parser.SetDelimiters(",");
            parser.HasFieldsEnclosedInQuotes = true;
            parser.TrimWhiteSpace = false;
            if (hasHeaders)
                headers = parser.ReadFields();
        }

        public int FieldCount
        {
            get { return headers.Length; }
        }

        public string[] GetFieldHeaders()
        {
            return headers;
        }

        public bool ReadNextRecord()
        {
            record = parser.ReadFields();
            return record != null;
        }

        public string this[int field]
        {
            get { return record[field]; }
        }

        public void Dispose()
        {
            parser.Close();
        }
    }
}
