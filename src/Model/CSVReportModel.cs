/*
 * Holds one row of a CSV report: a definition id, its version and its scan result. A row is built
 * from an AuditItem or parsed back from a text line, and ToString writes it out with the same
 * delimiter. Only the line constructor sets IsSuccessParsed, so rows made any other way report
 * false.
 */
using System;
using NLog;
using ScanOVAL.Resources;
using ScanOVAL.ViewModel;
using Scap.Bridge.Oval.Model;

namespace ScanOVAL.Model
{
    // ReSharper disable once InconsistentNaming
    class CSVReportModel
    {
        public CSVReportModel() { }

        public CSVReportModel(string strLine)
        {
            IsSuccessParsed = true;
            // Each character of the delimiter string separates fields, so a DefId that contains
            // one yields more than three elements and the line is rejected.
            string[] strLineElements = strLine.Split(Settings.CSVDelimiter.ToCharArray());

            try
            {
                // Example with delimiter ";": the line "oval:a:def:1;3;Unknown" gives DefId
                // "oval:a:def:1", Version 3 and ScanResult Unknown.
                if (strLineElements.Length == 3)
                {
                    DefId = strLineElements[0];
                    if (Int32.TryParse(strLineElements[1], out int version))
                    {
                        Version = version;
                    }
                    else
                    {
                        IsSuccessParsed = false;
                    }
                    Version = version;

                    // A failed parse leaves ScanResult at the enum's zero value, and the flag
                    // records the failure.
                    if (Enum.TryParse(strLineElements[2], out ResultEnumeration result))
                    {
                        ScanResult = result;
                    }
                    else
                    {
                        IsSuccessParsed = false;
                    }
                }
                else
                {
                    Logger.Error(Resource.Logger_CreateCSVReportErrorWrongElements, strLine);
                    IsSuccessParsed = false;
                }
            }
            catch (Exception ex)
            {
                IsSuccessParsed = false;
                Logger.Error(ex, Resource.Logger_CreateCSVReportErrorCoudntSplitLine, strLine);
            }
        }

        public CSVReportModel(AuditItem item)
        {
            DefId = item.Id;
            Version = item.Version;
            // An item without a result is recorded as Unknown, so ToString always has a member
            // name to write.
            ScanResult = item.ScanResult ?? ResultEnumeration.Unknown;
        }


        public string DefId { get; set; }
        public int Version { get; set; }
        public ResultEnumeration ScanResult { get; set; }
        //IsSuccessParsed = false - parse from line error 
        public bool IsSuccessParsed { get; private set; }
        public override string ToString()
        {
            // Enum ToString writes the member name, which Enum.TryParse in the line constructor
            // reads back.
            return string.Join(Settings.CSVDelimiter, DefId, Version, ScanResult.ToString());
        }

        private readonly static Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
