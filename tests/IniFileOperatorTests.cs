/*
 * Exercises IniFileOperator against the shared FaxRx.ini under the common application data folder,
 * deleting that file in the constructor and in Dispose so each xUnit test starts and ends without
 * it. Tests change the file through Add, Del, Update and the rename methods, or write it directly
 * with WriteString or raw bytes. They then read sections back through the Section helper as
 * key=value strings in file order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PCFAXRX.Tests
{
  /// <summary>
  /// IniFileOperator's jobs on the real FaxRx.ini, which each test clears before and after.
  /// </summary>
  public class IniFileOperatorTests : IDisposable
  {
    /// <summary>
    /// Every test uses this one file, so the tests rely on the constructor and Dispose to clear it.
    /// </summary>
    private static readonly string FaxIniPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCFaxRx\\FaxRx.ini";
    private readonly IniFileOperator ini = new IniFileOperator();

    public IniFileOperatorTests()
    {
      File.Delete(FaxIniPath);
      // The default image folder that AddRegistersModelsWithDefaultImagePath expects begins with
      // this value, and AddWithoutCommonDocumentsFailsButKeepsModel clears it again.
      Environment.SetEnvironmentVariable("PUBLIC", "/tmp/public");
    }

    public void Dispose()
    {
      File.Delete(FaxIniPath);
    }

    private static string[] Section(string section)
    {
      return IniFileOperator.GetINISection(FaxIniPath, section).Cast<string>().ToArray();
    }

    [Fact]
    public void AddRegistersModelsWithDefaultImagePath()
    {
      Assert.True(ini.Add("ABCDEFGH", ""));
      Assert.True(ini.Add("MFC-J6910DW", ""));
      // An empty model name is refused and adds nothing to [Model].
      Assert.False(ini.Add("", ""));
      Assert.Equal(new[] { "ABCDEFGH=Path", "MFC-J6910DW=Path" }, Section("Model"));
      Assert.Equal(new[] { "Path=/tmp/public/Documents\\VelneZa\\PC-FAX Rx\\" }, Section("ImagePath"));
    }

    [Fact]
    public void AddWithoutCommonDocumentsFailsButKeepsModel()
    {
      Environment.SetEnvironmentVariable("PUBLIC", null);
      // Without PUBLIC the image folder can't be set, so Add reports false even though the model
      // line is still written.
      Assert.False(ini.Add("MFC-J6910DW", ""));
      Assert.Equal(new[] { "MFC-J6910DW=Path" }, Section("Model"));
      Assert.Empty(Section("ImagePath"));
    }

    [Fact]
    public void AddConvertsAnsiFileToUnicode()
    {
      // The file has no byte-order mark and mixes CRLF and LF line ends, and its existing entries
      // must survive the conversion.
      File.WriteAllBytes(FaxIniPath, Encoding.Default.GetBytes("[ImagePath]\r\nBrother=C:\\Fax\r\n[Model]\nMFC-Ü=Brother\n"));
      Assert.False(IniFileOperator.IsUnicodeFile());
      Assert.True(ini.Add("DCP-7065DN", ""));
      // 0xFF 0xFE is the UTF-16 little-endian byte-order mark.
      Assert.Equal(new byte[] { 0xff, 0xfe }, File.ReadAllBytes(FaxIniPath).Take(2));
      Assert.True(IniFileOperator.IsUnicodeFile());
      Assert.Equal(new[] { "MFC-Ü=Brother", "DCP-7065DN=Brother" }, Section("Model"));
      Assert.Equal(new[] { "Brother=C:\\Fax" }, Section("ImagePath"));
    }

    [Fact]
    public void DelRemovesOneModel()
    {
      ini.Add("MFC-J6910DW", "");
      ini.Add("DCP-7065DN", "");
      Assert.True(ini.Del("MFC-J6910DW"));
      Assert.False(ini.Del(""));
      Assert.Equal(new[] { "DCP-7065DN=Path" }, Section("Model"));
    }

    [Fact]
    public void UpdateSetsImageFolder()
    {
      ini.Add("MFC-J6910DW", "");
      Assert.True(ini.Update("Path", "/srv/fax"));
      Assert.False(ini.Update("", "/srv/other"));
      Assert.Equal(new[] { "Path=/srv/fax" }, Section("ImagePath"));
    }

    [Fact]
    public void ChangeCompanyNameRenamesImagePathAndModels()
    {
      IniFileOperator.WriteString("ImagePath", "Brother", "/srv/fax", FaxIniPath);
      IniFileOperator.WriteString("Model", "MFC-J6910DW", "Brother", FaxIniPath);
      IniFileOperator.WriteString("Model", "LX-300", "Epson", FaxIniPath);
      // The lower-case "brother" entry is expected to be renamed too, so the match ignores case.
      IniFileOperator.WriteString("Model", "DCP-7065DN", "brother", FaxIniPath);
      ini.ChangeImagePathCompanyName(FaxIniPath, "Brother", "VelneZa");
      ini.ChangeModelCompanyName(FaxIniPath, "Brother", "VelneZa");
      Assert.Equal(new[] { "VelneZa=/srv/fax" }, Section("ImagePath"));
      Assert.Equal(new[] { "MFC-J6910DW=VelneZa", "LX-300=Epson", "DCP-7065DN=VelneZa" }, Section("Model"));
    }

    [Fact]
    public void DeleteConfigFileOnceNoModelIsLeft()
    {
      string config = Path.GetTempFileName();
      ini.Add("MFC-J6910DW", "");
      ini.DeleteConfigFile(FaxIniPath, new List<string> { config });
      Assert.True(File.Exists(config));
      ini.Del("MFC-J6910DW");
      // The config file is deleted only once [Model] is empty.
      ini.DeleteConfigFile(FaxIniPath, new List<string> { "/proc/version", config });
      Assert.False(File.Exists(config));
    }

    [Fact]
    public void GetINISectionKeepsEntriesWholeWhenSectionOutgrowsBuffer()
    {
      // 2000 lines of 16 characters make one large section, and every entry must still end with
      // =Brother, so none is cut off.
      File.WriteAllText(FaxIniPath, "[Model]\r\n" + string.Concat(Enumerable.Range(0, 2000).Select(i => "MFC-" + i.ToString("D4") + "=Brother\r\n")), Encoding.Unicode);
      Assert.All(Section("Model"), entry => Assert.EndsWith("=Brother", entry));
    }
  }
}
