/*
 * Manages one shared INI file under the machine-wide application data folder. Its Model section
 * maps model names to a key, and its ImagePath section maps that key to a folder. Reads go through
 * GetPrivateProfileSection and writes through the UTF-16 WritePrivateProfileString, where a null
 * value deletes the key. Before Add, Del and Update write, an ANSI file is rewritten as UTF-16 and
 * granted full control for Everyone and Users. The file path sits in a static field that the
 * constructor sets, so an instance must exist before the static IsUnicodeFile is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Specialized;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PCFAXRX
{
  public class IniFileOperator
  {
    /// <summary>
    /// Section names used in the INI file.
    /// </summary>
    private const string MODEL = "Model";
    private const string IMAGEPATH = "ImagePath";

    /// <summary>
    /// The wide entry point is bound with byte[] arguments, so each string must already be UTF-16
    /// with a trailing null; getBytes supplies that.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "WritePrivateProfileStringW", CharSet = CharSet.Unicode)]
    public static extern bool WritePrivateProfileString(byte[] section, byte[] key, byte[] val, string filePath);
    
    /// <summary>
    /// nsize counts characters, not bytes. The buffer receives key=value pairs separated by nulls
    /// and ending in a double null.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "GetPrivateProfileSectionW", CharSet = CharSet.Unicode)]
    private static extern int GetPrivateProfileSection(string section,byte[] returnedString,int nsize,string filePath);
  
    [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
    private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

    private string ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    /// <summary>
    /// Static but assigned by the constructor, so every instance overwrites it with the same path.
    /// </summary>
    private static string FaxiniPath;

    public  IniFileOperator()
    {
       // For example, with the data folder at C:\ProgramData this gives
       // C:\ProgramData\PCFaxRx\FaxRx.ini.
       FaxiniPath = ProgramDataPath +"\\PCFaxRx\\FaxRx.ini";
    }

    #region Write File By .Net

    /// <summary>  
    /// 返回Byte数组 
    /// </summary>  
    private static Byte[] getBytes(string s)
    {
      // A null string stays null, so the API sees a null pointer. A null value deletes the key,
      // and a null key deletes the section.
      if (s != null)
        return System.Text.Encoding.Unicode.GetBytes(s + "\0");
      else
        return null;
    }

    /// <summary>
    /// 写String类型值
    /// </summary>
    /// <param name="section">INI段落</param>
    /// <param name="key">键</param>
    /// <param name="value">值</param>
    /// <param name="fileName">INI文件</param>
    /// <returns></returns>
    public static long WriteString(string section, string key, string value, string fileName)
    {
      // The API's result is not passed on, so the method returns 1 whatever the write did.
      WritePrivateProfileString(getBytes(section), getBytes(key), getBytes(value), fileName);
      return 1;
    }

    /// <summary>
    /// 检查文件是否为unicode格式。
    /// </summary>
    /// <returns>true:文件unicode格式。false:文件为ansi格式</returns>
    public static bool IsUnicodeFile()
    {
      // Opens the file without checking that it exists. Callers test File.Exists first, because a
      // missing file throws here.
      FileStream stream = new FileStream(FaxiniPath, FileMode.Open, FileAccess.Read);
      BinaryReader sr = new BinaryReader(stream);
      Byte[] array = sr.ReadBytes(2);
      sr.Close();
      sr.Dispose();
      stream.Close();
      stream.Dispose();
      // FF FE is the UTF-16 little-endian byte order mark. A file shorter than two bytes counts as
      // ANSI.
      if (array.Length >= 2 && array[0] == 0xff && array[1] == 0xfe)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// 转换指定文档从ANSI格式到UNICODE格式。备注：WritePrivateProfileString api只能正确操作UNICODE编码文本。
    /// </summary>
    /// <param name="path"></param>
    public static void ConvertANSITOUNICODE(string path)
    {
      try
      {
        List<string> strList = new List<string>();
        if (File.Exists(path))
        {
          // Encoding.Default decodes with the system ANSI code page.
          using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read), Encoding.Default))
          {
            while (!reader.EndOfStream)
            {
              strList.Add(reader.ReadLine());
            }
            reader.Close();
          }          

          File.Delete(path);

          // Encoding.Unicode writes the FF FE mark, so IsUnicodeFile returns true afterwards.
          // Every line, including the last, ends with a newline.
          using (StreamWriter writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.ReadWrite), Encoding.Unicode))
          {
            foreach (string strLine in strList)
            {
              writer.WriteLine(strLine);
            }
            writer.Close();
          }
        }
      }
      catch
      {
      }
    }

    #endregion

    /// <summary>
    /// 对ini文件增加Model下的记录
    /// </summary>
    /// <param name="SectionName">Model名称</param>
    /// <returns>true：成功；false：失败</returns>
    public bool Add(string SectionName, string CompanyName)
    {
      // The folder is created before any write, because the INI API does not create missing
      // directories.
      if (!Directory.Exists(ProgramDataPath + "\\PCFaxRx"))
      {         
          Directory.CreateDirectory(ProgramDataPath + "\\PCFaxRx");         
      }
      SetDirEveryone(ProgramDataPath + "\\PCFaxRx");

        // An empty name returns false, but only after the folder is created and its access is set.
        // A null name throws here.
        if (SectionName.Equals(""))
        return false;

      //查看是否存在
      if (File.Exists(FaxiniPath) && !IsUnicodeFile())
      {
        ConvertANSITOUNICODE(FaxiniPath);
        SetEveryone(FaxiniPath);
      }

      // The passed CompanyName is replaced here. It defaults to "Path", or takes the key of the
      // first ImagePath entry: with ImagePath holding K1=D:\x, the Model entry becomes
      // SectionName=K1.
      CompanyName = "Path";

      if (GetINISection(FaxiniPath,IMAGEPATH).Count != 0)
      {
          CompanyName = GetINISection(FaxiniPath, IMAGEPATH)[0].Split('=')[0];
      }
      

      long i = WriteString(MODEL, SectionName, CompanyName, FaxiniPath);
      
      if (i == 0)
        return false;
      SetEveryone(FaxiniPath);
      // Check File imagePathSection exist or not.
      if (!checkImagePathSectionExist())
      {
          StringBuilder FinalPath = new StringBuilder(260);

          // SpecialFolder values equal the shell CSIDL numbers, so the cast selects the common
          // documents folder. The 260-character buffer is MAX_PATH.
          bool success = SHGetSpecialFolderPath(IntPtr.Zero, FinalPath, (int)Environment.SpecialFolder.CommonDocuments, false);
          if (success)
          {
              string path = FinalPath.ToString() + "\\VelneZa\\PC-FAX Rx\\";
              // Only runs when ImagePath has no entries yet, so it seeds the section with the key
              // that was just written under Model.
              return Update(CompanyName, path);
          }
          else
          {
              return false;   
          } 
      }
              
        return true;
    }

    public void ChangeImagePathCompanyName(string filePath, string currentValue, string destValue)
    {
      string sectionName = IMAGEPATH;

      var secIdList = GetINISection(filePath, sectionName);
      var keyList = new List<string>();
      var valueList = new List<string>();
      for (int i = 0; i < secIdList.Count; i++)
      {
        // Splits on every '='. A value holding '=' keeps only its first part, and an entry with no
        // '=' makes strList[1] throw.
        var strList = secIdList[i].Split('=');
        // Keys are compared case-insensitively. For example, current "old" and dest "New" turn
        // Old=C:\p into New=C:\p.
        if (strList[0].ToLower() == currentValue.ToLower())
        {
          strList[0] = destValue;
        }
        keyList.Add(strList[0]);
        valueList.Add(strList[1]);
      }

      for (int i = 0; i < keyList.Count; i++)
      {
        // Removes the key named currentValue before each rewrite, so the renamed entry is not left
        // under its old name as well.
        WriteString(sectionName, currentValue, null, filePath);
        WriteString(sectionName, keyList[i], valueList[i], filePath);

      }
    }

    public void ChangeModelCompanyName(string filePath, string currentValue, string destValue)
    {
      string sectionName = MODEL;

      var secIdList = GetINISection(filePath, sectionName);
      var keyList = new List<string>();
      var valueList = new List<string>();
      for (int i = 0; i < secIdList.Count; i++)
      {
        var strList = secIdList[i].Split('=');
        // Here the match is on the value, not the key. Each Model entry pointing at currentValue
        // is pointed at destValue.
        if (strList[1].ToLower() == currentValue.ToLower())
        {
          strList[1] = destValue;
        }
        keyList.Add(strList[0]);
        valueList.Add(strList[1]);
      }

      for (int i = 0; i < keyList.Count; i++)
      {
        WriteString(sectionName, currentValue, null, filePath);
        WriteString(sectionName, keyList[i], valueList[i], filePath);
      }
    }

    /// <summary>
    /// delete config file.
    /// </summary>
    /// <param name="filePath">ini文件</param>
    /// <param name="FileNames">要删除的文件</param>
    public void DeleteConfigFile(string filePath, List<string> FileNames)
    {
      StringCollection secIdList = GetINISection(filePath, MODEL);
      // Files are deleted only when the Model section is empty, which includes a missing INI file.
      // The results of the individual deletes are discarded.
      if (secIdList.Count == 0)
      {
        FileNames.ForEach(n => IgnoreAuthDelete(n));
      }
    }

    /// <summary>
    /// 处理没有权限DELETE 文件
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns>TRUE:删除成功 FALSE:删除失败</returns>
    private bool IgnoreAuthDelete(string fileName)
    {
      try
      {
        // A missing file counts as success.
        if (File.Exists(fileName))
        {
          File.Delete(fileName);
        }
      }
      catch (UnauthorizedAccessException)
      {
        try
        {
          // The World SID is Everyone. A Delete allow rule is added for it, and the delete is
          // retried once.
          SecurityIdentifier account = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
          AddFileSecurity(fileName, account, FileSystemRights.Delete, AccessControlType.Allow);
          File.Delete(fileName);
        }
        catch
        {
          return false;
        }
      }
      catch
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// 添加文件权限
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="account"></param>
    /// <param name="rights"></param>
    /// <param name="controlType"></param>
    private void AddFileSecurity(string fileName, SecurityIdentifier account, FileSystemRights rights, AccessControlType controlType)
    {
      if (!File.Exists(fileName))
        return;

      // The new rule is added to the existing ACL rather than replacing it.
      FileSecurity fSecurity = File.GetAccessControl(fileName);
      //注：AddAccessRule解释成添加访问权限 
      fSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
      File.SetAccessControl(fileName, fSecurity);
    }

    /// <summary>  
    /// 读取ini文件中指定段落的所有信息
    /// </summary>
    /// <param name="filename">ini文件名称</param>
    /// <param name="section">段落信息</param>
    /// <returns>返回String Collection对象</returns>
    public static StringCollection GetINISection(string filename, string section)
    {
      StringCollection iniCollection = new StringCollection();
      // 32768 bytes hold 16384 UTF-16 characters, which is why the size is halved. Larger sections
      // are cut short.
      byte[] buffer = new byte[32768];

      GetPrivateProfileSection(section, buffer, buffer.Length / 2, filename);
      // TrimEnd drops the terminating nulls and the unused buffer. RemoveEmptyEntries means a
      // missing file or section yields an empty collection.
      String[] entries = Encoding.Unicode.GetString(buffer).TrimEnd('\0').Split(new string[] { "\0" }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string entry in entries)
      {
        iniCollection.Add(entry);
      }
      return iniCollection;
    }

    /// <summary>  
    /// 对ini文件删除Model下的记录
    /// </summary>  
    /// <param name="SectionName">Model名称</param>  
    /// <returns>true：成功；false：失败</returns>  
    public bool Del(string SectionName)
    {
      if (SectionName.Equals(""))
        return false;

      //查看是否存在
      if (File.Exists(FaxiniPath) && !IsUnicodeFile())
      {
        ConvertANSITOUNICODE(FaxiniPath);
        SetEveryone(FaxiniPath);
      }

      // A null value deletes that model's key from the Model section.
      long i = WriteString(MODEL, SectionName, null, FaxiniPath);
      
      if (i != 0)
        return true;
      return false;
    }

    /// <summary>  
    /// 更新INI文件内容IMAGEPATH的Value
    /// </summary>  
    /// <param name="CompanyName">CompanyName</param>  
    /// <param name="ImagePath">ImagePath</param>  
    /// <returns>true：成功；false：失败</returns>  
    public bool Update(string CompanyName, string ImagePath)
    {
      // An empty name returns false. A null name throws.
      if (CompanyName.Equals(""))
      {
        return false;
      }

      //查看是否存在
      if (File.Exists(FaxiniPath) && !IsUnicodeFile())
      {
        ConvertANSITOUNICODE(FaxiniPath);
        SetEveryone(FaxiniPath);
      }

      // Adds or overwrites the CompanyName=ImagePath entry in the ImagePath section.
      long i = WriteString(IMAGEPATH, CompanyName, ImagePath, FaxiniPath);

      if (i != 0)
        return true;
      return false;
    }

    private bool checkImagePathSectionExist()
    {
      byte[] buffer = new byte[32768];
      GetPrivateProfileSection(IMAGEPATH, buffer, buffer.Length / 2, FaxiniPath);
      // A zero first byte means the API copied nothing, so the section is missing or empty.
      if (buffer[0] != 0)
        return true;
      return false;
    }

    private void SetEveryone(string path)
    {
      try
      {
        FileInfo fInfo = new FileInfo(path);

        //创建安全描述符
        FileSecurity fSecurity = fInfo.GetAccessControl();
        //指定用户对象
        SecurityIdentifier world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        // Besides Everyone, BUILTIN\Users gets full control. Any failure is silently ignored.
        SecurityIdentifier builtinUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        //添加规则
        fSecurity.AddAccessRule(new FileSystemAccessRule(world, FileSystemRights.FullControl, AccessControlType.Allow));
        fSecurity.AddAccessRule(new FileSystemAccessRule(builtinUsers, FileSystemRights.FullControl, AccessControlType.Allow));

        //最后添加到FileInfo中去
        fInfo.SetAccessControl(fSecurity);
      }
      catch
      {
        /*ignore error*/
      }
    }

    /// <summary>
    /// Does the same for the directory. These rule constructors set no inheritance flags, so the
    /// rules cover the folder itself, not files created in it later.
    /// </summary>
    private void SetDirEveryone(string path)
    {
      try
      {
        DirectoryInfo fInfo = new DirectoryInfo(path);

        //创建安全描述符
        DirectorySecurity fSecurity = fInfo.GetAccessControl();
        //指定用户对象
        SecurityIdentifier world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        SecurityIdentifier builtinUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        //添加规则
        fSecurity.AddAccessRule(new FileSystemAccessRule(world, FileSystemRights.FullControl, AccessControlType.Allow));
        fSecurity.AddAccessRule(new FileSystemAccessRule(builtinUsers, FileSystemRights.FullControl, AccessControlType.Allow));

        //最后添加到DirectoryInfo中去
        fInfo.SetAccessControl(fSecurity);
      }
      catch
      {
        /*ignore error*/
      }
    }
  }
}
