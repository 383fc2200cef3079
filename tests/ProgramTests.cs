/*
 * Runs the built ExcelTransform.exe under mono and checks the .xls workbook it writes. Each test
 * instance copies the net48 build into its own temp folder and writes the input text file there.
 * Those lines are the column count, sheet name, workbook path, header line and data lines. The
 * program then runs in that folder, and the sheet is read back through NPOI.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

public class ProgramTests
{
    // tests/bin/<Configuration>/net10.0/ -> src/bin/<Configuration>/net48/
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
    /// <summary>
    /// With Output at tests/bin/Debug/net10.0, four Parent steps reach the folder above tests and
    /// Output.Parent.Name gives Debug, so the result is src/bin/Debug/net48 there.
    /// </summary>
    static readonly string ProgramFolder = Path.Combine(Output.Parent.Parent.Parent.Parent.FullName, "src", "bin", Output.Parent.Name, "net48");

    readonly string folder = Directory.CreateTempSubdirectory("ExcelTransform").FullName;

    string Workbook => Path.Combine(folder, "out.xls");
    string Input => Path.Combine(folder, "ExcelTransform.txt");

    // Each test has a copy of the program in a folder of its own.
    public ProgramTests()
    {
        foreach (string file in Directory.GetFiles(ProgramFolder))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
    }

    // Runs the program as a user does: mono ExcelTransform.exe, with its text file beside it.
    int Run(params string[] lines)
    {
        File.WriteAllLines(Input, lines);
        using Process process = Process.Start(new ProcessStartInfo("mono", "ExcelTransform.exe") { WorkingDirectory = folder, RedirectStandardError = true });
        // Standard error is drained in the background so a full pipe cannot stall the child while
        // WaitForExit waits.
        process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30000))
        {
            process.Kill();
            Assert.Fail("ExcelTransform.exe did not end within 30 seconds");
        }
        return process.ExitCode;
    }

    string[][] Rows(string sheetName)
    {
        using FileStream stream = File.OpenRead(Workbook);
        ISheet sheet = new HSSFWorkbook(stream).GetSheet(sheetName);
        // Rows run from 0 to LastRowNum, and each cell is read as text, so a missing row or a
        // numeric cell would throw here.
        return Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i).Cells.Select(c => c.StringCellValue).ToArray()).ToArray();
    }

    [Fact]
    public void WritesHeaderAndRowsToANewWorkbookAndDeletesTheTextFile()
    {
        // With a count of 3, "Bob,45,Rome, Italy" is expected as three cells, the last keeping
        // "Rome, Italy" whole.
        Assert.Equal(0, Run("3", "People", Workbook, "Name,Age,City", "Ann,31,Oslo", "Bob,45,Rome, Italy"));

        Assert.Equal(new[] { new[] { "Name", "Age", "City" }, new[] { "Ann", "31", "Oslo" }, new[] { "Bob", "45", "Rome, Italy" } }, Rows("People"));
        Assert.False(File.Exists(Input));
    }

    [Fact]
    public void ATakenSheetNameGetsTheNextFreeNumber()
    {
        Assert.Equal(0, Run("2", "Report", Workbook, "Item,Count", "pen,1"));
        Assert.Equal(0, Run("2", "Report", Workbook, "Item,Count", "ink,2"));
        Assert.Equal(0, Run("2", "Report", Workbook, "Item,Count", "pad,3"));

        Assert.Equal(new[] { new[] { "Item", "Count" }, new[] { "pen", "1" } }, Rows("Report"));
        Assert.Equal(new[] { new[] { "Item", "Count" }, new[] { "ink", "2" } }, Rows("Report0"));
        Assert.Equal(new[] { new[] { "Item", "Count" }, new[] { "pad", "3" } }, Rows("Report1"));
    }

    [Fact]
    public void ASheetNameThatTheProviderRejectsEndsTheRunAndKeepsTheTextFile()
    {
        // The ']' in the name makes the CREATE TABLE text fail the stub's bracket pattern, which
        // throws, so the run is expected to exit nonzero.
        Assert.NotEqual(0, Run("1", "Bad]Name", Workbook, "Item", "pen"));

        Assert.True(File.Exists(Input));
    }

    [Fact]
    public void ConvertsMoreThan26Columns()
    {
        string[] header = Enumerable.Range(1, 30).Select(i => "H" + i).ToArray();
        string[] values = Enumerable.Range(1, 30).Select(i => "v" + i).ToArray();

        Assert.Equal(0, Run("30", "Wide", Workbook, string.Join(",", header), string.Join(",", values)));

        Assert.Equal(new[] { header, values }, Rows("Wide"));
    }
}
