/*
 * Reads a text file kept beside the executable and writes its contents into a new sheet of an
 * Excel workbook through the Jet OLEDB provider. The first three lines give the column count, the
 * sheet name and the workbook path, the fourth gives the header, and every later line is one
 * comma-separated data row. It creates the sheet with text columns, picking a numbered name if the
 * first one is refused, writes the header into the sheet's first row, then inserts each data row.
 * The input file is deleted only once all of this has succeeded.
 */
using System;
using System.Text;
using System.IO;
using System.Data.OleDb;
using System.Windows.Forms;
namespace ExcelTransform
{
    class Program
    {
        static void Main(string[] args)
        {
            //定义创建EXCEL表格的模板
            String buildsql = "CREATE TABLE [{0}{1}] (";
            //定义更新EXCEL表格数据的模板
            String updatesql = "UPDATE [{0}$] SET F{1} = ?";
            //定义用于执行的SQL语句
            String sheet_name;
            String rowsql;
            String str_path;
            int num;
            str_path = Application.ExecutablePath;
            // Cuts the executable's file name off its full path to get its folder, trailing
            // separator included; the cut is only right when the file is named exactly
            // ExcelTransform.exe.
            str_path = str_path.Substring(0, str_path.Length - "ExcelTransform.exe".Length);
            // Encoding.Default reads the file in the system's ANSI code page.
            using (StreamReader sr = new StreamReader(str_path + "ExcelTransform.txt", Encoding.Default))
            {
                int begin, end, column_num, error_num;
                String line, table_name, fieldname, filepath;
                line = sr.ReadLine();
                //得到要生成的EXCEL表名
                table_name = sr.ReadLine();
                //文件路径
                filepath = sr.ReadLine();
                // int.Parse throws on a count that is not a whole number, ending the run before
                // the workbook is opened.
                column_num = int.Parse(line);
                error_num = 0;
                //打开EXCEL文件
                String pStr = string.Format(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Extended Properties='Excel 8.0;HDR=NO;'", filepath);
                using (OleDbConnection conn = new OleDbConnection(pStr))
                {
                    //打开EXCEL文件链接
                    conn.Open();
                    using (OleDbCommand cmd = new OleDbCommand())
                    {
                        cmd.Connection = conn;
                        //取得要创建的EXCEL列数
                        for (num = 0; num < column_num; num++)
                        {
                            // Columns are named F1, F2, ... as Jet names them under HDR=NO, for
                            // any count; the header line later overwrites this first row.
                            fieldname = String.Format("F{0} string", num + 1);
                            if (num < column_num - 1)
                            {
                                buildsql += fieldname + ",";
                            }
                            else
                            {
                                buildsql += fieldname + ")";
                            }
                        }
                        //生成以话题命名的EXCEL表。
                        cmd.CommandText = String.Format(buildsql, table_name, "");
                        // This loop ends only through the break after a successful create or
                        // through a rethrown exception.
                        do
                        {
                            try
                            {
                                cmd.ExecuteNonQuery();
                                break;
                            }
                            catch (OleDbException ex)
                            {
                                // Only the Jet "syntax error or access violation" code is retried;
                                // any other OleDb error is rethrown and ends the run.
                                if (ex.ErrorCode == -2147217900)
                                {
                                    // This native error is treated as a taken sheet name: the next
                                    // attempt appends error_num, so "Report" becomes "Report0",
                                    // then "Report1", and so on. Any other error with the same
                                    // code (a syntax error, say) is rethrown and ends the run.
                                    if (ex.Errors[0].NativeError == -534840599)
                                    {
                                        cmd.CommandText = String.Format(buildsql, table_name, error_num);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                    error_num++;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        while (true);

                        // Takes the text between the first "[" and "]" of the command that
                        // succeeded, so a sheet created on the second attempt yields "Report0".
                        sheet_name = cmd.CommandText.Substring(cmd.CommandText.IndexOf("[", 0) + 1, cmd.CommandText.IndexOf("]", 0) - cmd.CommandText.IndexOf("[", 0) - 1);
                        begin = 0;
                        // The fourth line of the file is the header row.
                        line = sr.ReadLine();
                        for (num = 0; num < column_num; num++)
                        {

                            end = line.IndexOf(",", begin);
                            // The UPDATE has no WHERE clause, so it sets the column in every row.
                            // It runs before any INSERT, so the only row it touches is the first
                            // row that the create wrote. Running it after the inserts would
                            // overwrite every data row.
                            cmd.CommandText = String.Format(updatesql, sheet_name, num + 1);
                            cmd.Parameters.Clear();
                            if (num < column_num - 1)
                            {
                                // Assumes at least column_num-1 commas; a shorter line makes end
                                // -1 and Substring throws. Extra fields after the last counted
                                // comma are folded into the final value.
                                cmd.Parameters.AddWithValue("@value", line.Substring(begin, end - begin));

                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@value", line.Substring(begin, line.Length - begin));
                            }
                            cmd.ExecuteNonQuery();
                            // After the last column, end may be -1 and begin becomes 0, but begin
                            // is reset before the next row is read.
                            begin = end + 1;
                        }
                        // Each remaining line becomes one INSERT. OleDb binds "?" placeholders by
                        // position, so parameters must be added in column order; the "@p" names
                        // play no part in the binding.
                        while ((line = sr.ReadLine()) != null)
                        {
                            // The INSERT names the sheet without the "$" used by the header
                            // UPDATE.
                            rowsql = String.Format("INSERT INTO [{0}] VALUES(", sheet_name);
                            cmd.Parameters.Clear();
                            begin = 0;
                            for (num = 0; num < column_num; num++)
                            {
                                end = line.IndexOf(",", begin);
                                if (num < column_num - 1)
                                {
                                    fieldname = line.Substring(begin, end - begin);
                                    rowsql += "?,";
                                }
                                else
                                {
                                    fieldname = line.Substring(begin, line.Length - begin);
                                    rowsql += "?)";
                                }
                                cmd.Parameters.AddWithValue("@p" + num, fieldname);

                                begin = end + 1;
                            }
                            cmd.CommandText = rowsql;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    conn.Close();
                }
            }
            String temp_path;
            temp_path = str_path + "ExcelTransform.txt";
            // An exception anywhere above leaves Main before this point, so the input file is kept
            // whenever any step fails.
            if (File.Exists(temp_path))
            {
                File.Delete(temp_path);
            }
        }
    }
}
