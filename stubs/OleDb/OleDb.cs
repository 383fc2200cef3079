// Stand-in for System.Data.OleDb with the Jet 4.0 provider ("Excel 8.0", HDR=NO), which exists only on
// Windows. It carries only the members that ExcelTransform calls, understands only the statements that it
// sends, and writes the .xls workbook through NPOI (HSSF).
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        private readonly string path;
        internal HSSFWorkbook Workbook;

        public OleDbConnection(string connectionString)
        {
            // Only Data Source is read here; Provider and Extended Properties are ignored, while
            // the real connection rejects a string with no Provider.
            path = Regex.Match(connectionString, "Data Source=([^;]*)").Groups[1].Value;
        }

        public void Open()
        {
            if (!File.Exists(path))
            {
                Workbook = new HSSFWorkbook();
                return;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                Workbook = new HSSFWorkbook(stream);
            }
        }

        public void Close()
        {
            // A workbook without a sheet is no valid .xls file, so it is not written.
            if (Workbook != null && Workbook.NumberOfSheets > 0)
            {
                using (FileStream stream = File.Create(path))
                {
                    Workbook.Write(stream);
                }
            }
            Workbook = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class OleDbParameterCollection : List<object>
    {
        /// <summary>
        /// The name is dropped and only the value kept; the real collection keeps it on the
        /// OleDbParameter it returns, but OleDb binds ? markers by position, so the order of calls
        /// decides in both.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            Add(value);
        }
    }

    public class OleDbCommand : IDisposable
    {
        // Jet's HRESULT for a statement it cannot run, its native error for a sheet name that is taken, and
        // its HRESULT for a table that is not there.
        private const int SyntaxError = -2147217900, TableExists = -534840599, NoSuchTable = -2147217865;
        private static readonly Regex Create = new Regex(@"^CREATE TABLE \[([^\[\]]+)\] \(((\w+ string,)*\w+ string)\)$");
        private static readonly Regex Update = new Regex(@"^UPDATE \[([^\[\]]+)\$\] SET F([1-9]\d*) = \?$");
        private static readonly Regex Insert = new Regex(@"^INSERT INTO \[([^\[\]]+)\] VALUES\((\?,)*\?\)$");

        public OleDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery()
        {
            HSSFWorkbook workbook = Connection.Workbook;
            Match match = Create.Match(CommandText);
            if (match.Success)
            {
                if (workbook.GetSheet(match.Groups[1].Value) != null)
                {
                    throw new OleDbException("Table '" + match.Groups[1].Value + "' already exists.", SyntaxError, TableExists);
                }
                IRow names = workbook.CreateSheet(match.Groups[1].Value).CreateRow(0);
                string[] columns = match.Groups[2].Value.Split(',');
                for (int i = 0; i < columns.Length; i++)
                {
                    names.CreateCell(i).SetCellValue(columns[i].Split(' ')[0]);
                }
                return 0;
            }
            match = Update.Match(CommandText);
            if (match.Success)
            {
                ISheet sheet = FindSheet(workbook, match.Groups[1].Value);
                int column = int.Parse(match.Groups[2].Value) - 1;
                for (int i = 0; i <= sheet.LastRowNum; i++)
                {
                    (sheet.GetRow(i) ?? sheet.CreateRow(i)).CreateCell(column).SetCellValue(Convert.ToString(Parameters[0]));
                }
                return sheet.LastRowNum + 1;
            }
            match = Insert.Match(CommandText);
            if (match.Success)
            {
                ISheet sheet = FindSheet(workbook, match.Groups[1].Value);
                IRow row = sheet.CreateRow(sheet.LastRowNum + 1);
                for (int i = 0; i < Parameters.Count; i++)
                {
                    row.CreateCell(i).SetCellValue(Convert.ToString(Parameters[i]));
                }
                return 1;
            }
            throw new OleDbException("Syntax error in statement: " + CommandText, SyntaxError, 0);
        }

        private static ISheet FindSheet(HSSFWorkbook workbook, string name)
        {
            ISheet sheet = workbook.GetSheet(name);
            if (sheet == null)
            {
                throw new OleDbException("The Microsoft Jet database engine could not find the object '" + name + "'.", NoSuchTable, 0);
            }
            return sheet;
        }

        public void Dispose()
        {
        }
    }

    public class OleDbError
    {
        public int NativeError { get; internal set; }
    }

    public class OleDbException : ExternalException
    {
        public OleDbError[] Errors { get; }

        public OleDbException(string message, int errorCode, int nativeError) : base(message, errorCode)
        {
            Errors = new[] { new OleDbError { NativeError = nativeError } };
        }
    }
}
