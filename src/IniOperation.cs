/*
 * Wraps one INI file for keyed string reads and writes. The constructor creates the file if it is
 * absent and parses it once into memory. Reads come from that cached copy. Each write updates the
 * cache and then rewrites the whole file, and both operations run under one lock.
 */
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using Serilog;
using System;
using System.IO;

namespace OfficeAddInstaller
{

    public class IniOperation
    {
        public string IniPath { get; set; }
        
        private ILogger Logger { get; set; }
        private FileIniDataParser IniDataParser { get; set; }

        private IniData MyIniData { get; set; }

        /// <summary>
        /// Serializes ReadIni and WriteIni on this instance only; other instances or processes
        /// using the same file are not covered.
        /// </summary>
        private readonly object fileLock = new object();

        public IniOperation(string path, Serilog.Core.Logger logger)
        {
            IniPath = path;
            Logger = logger;
            // instantiate the class
            IniDataParser = new FileIniDataParser();
            if (!File.Exists(IniPath))
            {
                // create a new empty ini file
                IniDataParser.WriteFile(IniPath, new IniData(), null);
            }
            // Read the ini file in this path
            MyIniData = IniDataParser.ReadFile(IniPath);
        }

        public string ReadIni(string section, string key, string default_value)
        {
            lock (fileLock)
            {
                string value;
                try
                {
                    // read the fields from file ini
                    value = MyIniData[section][key];
                    // A key that is missing or set to an empty string yields default_value, so an
                    // empty stored value can never be read back.
                    if (string.IsNullOrEmpty(value))
                        value = default_value;
                }
                catch (Exception exc)
                {
                    value = default_value;
                    Logger?.Error( exc.StackTrace);
                }
                return value;
            }
        }

        public bool WriteIni(string section, string key, string value)
        {
            lock (fileLock)
            {
                bool success;
                try
                {
                    // The cache changes before the file write; if WriteFile throws, the method
                    // returns false while later reads still see the new value.
                    MyIniData[section][key] = value;
                    IniDataParser.WriteFile(IniPath, MyIniData, null);
                    success = true;
                }
                catch (Exception exc)
                {
                    success = false;
                    Logger?.Error( exc.StackTrace);
                }
                return success;
            }
        }
    }
}
