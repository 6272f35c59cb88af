using System;
using PCFAXRX;

namespace PCFAXRX.Example
{
  /// <summary>
  /// Registers each printer model named on the command line as PC-FAX Rx's setup does, then prints FaxRx.ini's sections.
  /// </summary>
  class Program
  {
    static void Main(string[] args)
    {
      foreach (string model in args)
      {
        // Prints True or False per model; a False can still leave the model written in FaxRx.ini,
        // as the tests show.
        Console.WriteLine(model + ": " + new IniFileOperator().Add(model, ""));
      }
      string faxIniPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCFaxRx\\FaxRx.ini";
      foreach (string section in new[] { "Model", "ImagePath" })
      {
        Console.WriteLine("[" + section + "]");
        foreach (string line in IniFileOperator.GetINISection(faxIniPath, section))
        {
          Console.WriteLine(line);
        }
      }
    }
  }
}
