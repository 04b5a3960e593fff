/*
 * Converts batch rows to delimited text and back. Export builds a header line from
 * DataExportStructure.Headers and one line per row through BuildCsvLine, then sends the text to
 * the clipboard, to a single CSV file, or to a project folder where SavePrj also stores each row's
 * bitmap as a TIFF. Import reads a file line by line and splits each line with SplitLine. It takes
 * the first line holding a "Batch Name" cell as the header and maps every later line to a row by
 * column title. All of these paths share the static delimiter chosen through SetDelimiter, and
 * they report failures as 1 or null after logging them.
 */
using System.IO;
using System.Runtime;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using BelviLin.Services;
using BelviLin.Services.Implementations;
using BelviLin.Services.Interfaces;

namespace BelviLin.Business;

public class DataImportExport
{
    /// <summary>
    /// Both services are resolved once, when the class is first used, and are shared by all the
    /// static methods for logging and for user messages.
    /// </summary>
    private static readonly IMessageBoxService _messageBoxService = ServiceProvider.GetService<IMessageBoxService>();
    private static readonly ILoggingService _loggingService = ServiceProvider.GetService<ILoggingService>();
    
    /// <summary>
    /// This is shared static state set by SetDelimiter and read by every export and import. A file
    /// must be loaded with the delimiter it was saved with, or no header row will be found.
    /// </summary>
    private static string _delimiter = "[Delim]";
    /// <summary>
    /// One row of a batch, with every value held as text except Image; empty-string defaults make
    /// unset fields export as blank cells.
    /// </summary>
    public class DataExportStructure
    {
        /// <summary>
        /// Column titles in file order, 66 in all. BuildCsvLine emits its cells in this same order
        /// and ParseDataLine looks each field up by these titles, so adding, removing or renaming a
        /// column means changing all three together.
        /// </summary>
        public static readonly string[] Headers =
        [
            "Batch Name",
            "Instrument SN",
            "Date",
            "Time",
            "Comments",
            "User_Column_1",
            "User_Column_2",
            "User_Column_3",
            "User_Column_4",
            "User_Column_5",
            "User_Column_6",
            "User_Column_7",
            "User_Column_8",
            "User_Column_9",
            "User_Column_10",
            "Image number",
            "Distance",
            "ASTM",
            "Auto Exposure",
            "Auto Alignment",
            "H",
            "S",
            "T",
            "DT",
            "TT",
            "W",
            "C",


            "H_H",
            "H_V",
            "S_H",
            "S_V",
            "W_H",
            "W_V",
            "C_H",
            "C_V",


            "H_H1",
            "H_H2",
            "H_H3",
            "H_H4",
            "H_V1",
            "H_V2",
            "H_V3",
            "S_H1",
            "S_H2",
            "S_H3",
            "S_H4",
            "S_V1",
            "S_V2",
            "S_V3",
            "T1",
            "T2",
            "T3",
            "W_H1",
            "W_H2",
            "W_H3",
            "W_H4",
            "W_V1",
            "W_V2",
            "W_V3",
            "C_H1",
            "C_H2",
            "C_H3",
            "C_H4",
            "C_V1",
            "C_V2",
            "C_V3"
        ];

        /// <summary>
        /// This bitmap is never written into the text. SavePrj saves it as a TIFF and the row
        /// carries only its name in the Image number column, from which LoadPrj reads it back.
        /// </summary>
        public BitmapSource Image = null;
        /// <summary>
        /// Filled on import from the Batch Name column, but BuildCsvLine does not read it; on
        /// export that column gets the last segment of the file name instead.
        /// </summary>
        public string BatchName = "";
        public string InstrumentSn = "";
        public string Date = "";
        public string Time = "";
        public string Comment = "";
        public string UserColumn1 = "";
        public string UserColumn2 = "";
        public string UserColumn3 = "";
        public string UserColumn4 = "";
        public string UserColumn5 = "";
        public string UserColumn6 = "";
        public string UserColumn7 = "";
        public string UserColumn8 = "";
        public string UserColumn9 = "";
        public string UserColumn10 = "";
        public string Distance = "";
        public string Astm = "";
        public string AutoExposure = "";
        public string AutoAlignment = "";

        public string H = "";
        public string S = "";
        /// <summary>
        /// Written and read under the "T" header.
        /// </summary>
        public string Vt = "";
        public string Dt = "";
        public string Tt = "";
        public string W = "";
        public string C = "";
        public string Hh = "";
        public string Hv = "";
        public string Sh = "";
        public string Sv = "";
        public string Wh = "";
        public string Wv = "";
        public string Ch = "";
        public string Cv = "";

        public string Hh1 = "";
        public string Hh2 = "";
        public string Hh3 = "";
        public string Hh4 = "";

        public string Hv1 = "";
        public string Hv2 = "";
        public string Hv3 = "";

        public string Sh1 = "";
        public string Sh2 = "";
        public string Sh3 = "";
        public string Sh4 = "";

        public string Sv1 = "";
        public string Sv2 = "";
        public string Sv3 = "";
        public string T1 = "";
        public string T2 = "";
        public string T3 = "";

        public string Wh1 = "";
        public string Wh2 = "";
        public string Wh3 = "";
        public string Wh4 = "";

        public string Wv1 = "";
        public string Wv2 = "";
        public string Wv3 = "";

        public string Ch1 = "";
        public string Ch2 = "";
        public string Ch3 = "";
        public string Ch4 = "";

        public string Cv1 = "";
        public string Cv2 = "";
        public string Cv3 = "";
    }
    /// <summary>
    /// Index 0, 1 and 2 select "[Delim]", comma and tab; any other index leaves the current
    /// delimiter unchanged. Changing it between saving and loading the same file makes the load
    /// miss the header.
    /// </summary>
    public static void SetDelimiter(int index)
    {
        switch (index)
        {
            case 0:
                _delimiter = "[Delim]";
                break;
            case 1:
                _delimiter = ",";
                break;
            case 2:
                _delimiter = "\t";
                break;
        }
    }


    /// <summary>
    /// Produces the same text a CSV save would, but with an empty file name, so the Batch Name and
    /// Image number cells are blank. Each item is cast to DataExportStructure as the loop reads it,
    /// so a list holding any other type throws. WPF clipboard access needs an STA thread such as
    /// the UI thread.
    /// </summary>
    public static void CopyToClipboard(System.Collections.IList items)
    {
        var sb = new System.Text.StringBuilder();

        sb.AppendLine(BuildHeaderLine());

        foreach (DataExportStructure line in items)
        {
            sb.AppendLine(BuildCsvLine(line,""));
        }

        Clipboard.SetText(sb.ToString());
    }

    /// <summary>
    /// The trailing delimiter matches the one BuildCsvLine adds to every row, so the header and the
    /// rows split into the same number of cells.
    /// </summary>
    private static string BuildHeaderLine() 
    {
        return string.Join(_delimiter, DataExportStructure.Headers) + _delimiter;
    }

    /// <summary>
    /// The cells are built in header order except Image number, which is inserted at index 15
    /// afterwards. That insertion pushes Distance and every later value one place right, so they
    /// line up with Headers. Without imageIndex the image cell is empty.
    /// </summary>
    private static string BuildCsvLine(DataExportStructure line, string fileName, int? imageIndex = null)
    {
        // The Batch Name cell is the part of fileName after the last backslash, so
        // "C:\out\run1.csv" gives "run1.csv" and "" gives "". Commas are removed from Date, and
        // "mm" is removed from Distance, so "12.5mm" is written as "12.5".
        var ret = new List<string>() {
            fileName.Split('\\').Last(),
            line.InstrumentSn,
            line.Date.Replace(",", ""), 
            line.Time,
            line.Comment,
            line.UserColumn1, 
            line.UserColumn2, 
            line.UserColumn3, 
            line.UserColumn4, 
            line.UserColumn5,
            line.UserColumn6, 
            line.UserColumn7, 
            line.UserColumn8, 
            line.UserColumn9, 
            line.UserColumn10, 
            line.Distance.Replace("mm", ""),
            line.Astm,
            line.AutoExposure,
            line.AutoAlignment,
            line.H,
            line.S,
            line.Vt,
            line.Dt,
            line.Tt,
            line.W,
            line.C,

            line.Hh,
            line.Hv,
            line.Sh,
            line.Sv,
            line.Wh,
            line.Wv,
            line.Ch,
            line.Cv,

            line.Hh1,
            line.Hh2,
            line.Hh3,
            line.Hh4,

            line.Hv1,
            line.Hv2,
            line.Hv3,
            line.Sh1,
            line.Sh2,
            line.Sh3,
            line.Sh4,
            line.Sv1,
            line.Sv2,
            line.Sv3,
            line.T1,
            line.T2,
            line.T3,
            line.Wh1,
            line.Wh2,
            line.Wh3,
            line.Wh4,
            line.Wv1,
            line.Wv2,
            line.Wv3,
            line.Ch1,
            line.Ch2,
            line.Ch3,
            line.Ch4,
            line.Cv1,
            line.Cv2,
            line.Cv3
        };

        if (imageIndex != null)
        {
            // The number is the row position, not a count of images: if rows 0 and 2 carry bitmaps
            // and row 1 does not, the cells read "Image_0", "N/A" and "Image_2".
            ret.Insert(15, line.Image != null ? $"Image_{imageIndex}" : "N/A");
        }
        else
        {
            ret.Insert(15, "");
        }

        // Each cell passes through QuoteIfNeeded. A null field stays null, which string.Join
        // writes as an empty cell.
        return string.Join(_delimiter, ret.Select(QuoteIfNeeded)) + _delimiter;
    }

    /// <summary>
    /// A value holding the delimiter or a quote is written in quotes, its own quotes doubled, so
    /// that SplitLine reads it back as one cell.
    /// </summary>
    private static string QuoteIfNeeded(string value) =>
        value != null && (value.Contains(_delimiter) || value.Contains('"')) ? $"\"{value.Replace("\"", "\"\"")}\"" : value;

    /// <summary>
    /// Splits a line at the delimiter, reading a quoted cell as one value. A line that is not
    /// valid in that form, such as one from an older file with a stray quote, is split at every
    /// delimiter.
    /// </summary>
    private static string[] SplitLine(string line)
    {
        // The parser reads only this one line. Whitespace trimming is off so that spaces inside a
        // cell survive, while MapHeaderIndices trims header cells on its own.
        using var parser = new TextFieldParser(new StringReader(line))
        {
            Delimiters = [_delimiter], HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false
        };
        try
        {
            // ReadFields gives null when there is nothing to read, as for an empty line. That case
            // becomes one empty cell, so callers never receive null.
            return parser.ReadFields() ?? [""];
        }
        catch (MalformedLineException)
        {
            // This fallback keeps quote characters as literal text and splits a quoted cell that
            // contains the delimiter into several cells.
            return line.Split([_delimiter], StringSplitOptions.None);
        }
    }

    /// <summary>
    /// fileName is taken without an extension: ".csv" is appended, and rows go first to fileName +
    /// "_temp.csv". The target is replaced only after the whole file is written, so a failure
    /// partway leaves any earlier fileName.csv as it was. Returns 0 on success, or 1 after logging
    /// and showing error code 7.
    /// </summary>
    public static async Task<int> SaveCsv(string fileName, List<DataExportStructure> data)
    {
        return await Task.Run(() =>
        {
            string tempDataFileName = fileName + "_temp.csv";
            string dataFileName = fileName + ".csv";

            try
            {
                using (StreamWriter textWriter = File.CreateText(tempDataFileName))
                {
                    textWriter.WriteLine(BuildHeaderLine());
                    foreach (var line in data)
                    {
                        // Every row is given dataFileName, so each Batch Name cell holds the
                        // output file's own name, such as "run1.csv", and the image cell stays
                        // blank.
                        textWriter.WriteLine(BuildCsvLine(line, dataFileName));
                    }
                }
                // The copy overwrites an existing target; the temp file is removed only after the
                // copy has succeeded.
                File.Copy(tempDataFileName, dataFileName, true);
                File.Delete(tempDataFileName);
                return 0;
            }
            catch (Exception ex)
            {
                _loggingService.Log("Error Code [7] - " + ex.Message);
                _messageBoxService.ShowError("Error Code [7]");
                // Removing the temp file is best effort; an error here is swallowed so the method
                // still returns 1.
                try
                {
                    File.Delete(tempDataFileName);
                }
                catch
                {
                }
                return 1;
            }
        });
    }



    /// <summary>
    /// Writes a project folder holding Data.csv plus one TIFF per row that has a bitmap. Images go
    /// to Temp_Images and rows go to temp.csv. Then Data.csv is replaced, the Images folder is
    /// emptied, and the new images are moved in. Returns 0, or 1 after logging and showing error
    /// code 7.
    /// </summary>
    public static async Task<int> SavePrj(string selectedPath, List<DataExportStructure> data)
    {
        return await Task.Run(async () =>
        {
            // Declared outside the loop so the catch block can close an image file left open by a
            // failure.
            FileStream stream = null;
            // Marks the point after which Data.csv names the new images, so cleanup must no longer
            // delete Temp_Images.
            bool dataReplaced = false;
            string tempDataFileName = selectedPath + "\\temp.csv";
            string dataFileName = selectedPath + "\\Data.csv";

            try
            {
                if (!Directory.Exists(selectedPath))
                    Directory.CreateDirectory(selectedPath);

                await using (StreamWriter textWriter = File.CreateText(tempDataFileName))
                {
                    await textWriter.WriteLineAsync(BuildHeaderLine());
                    // The row position is used both for the TIFF file name and for the Image
                    // number cell, which keeps the two paired. It advances for rows without an
                    // image too.
                    int index = 0;

                    foreach (var line in data)
                    {
                        if (line.Image != null)
                        {
                            string imagePath = selectedPath + "\\Temp_Images";
                            if (!Directory.Exists(imagePath))
                                Directory.CreateDirectory(imagePath);

                            // A frozen bitmap can be read from the dispatcher thread even though
                            // it was created elsewhere. An unfrozen one is frozen on its own
                            // dispatcher; a frozen one has none.
                            line.Image.Dispatcher?.Invoke(() => line.Image.Freeze());

                            // FileMode.Create overwrites an Image_{index}.tiff left in Temp_Images
                            // by an earlier run.
                            await using (stream = new FileStream(imagePath + $"\\Image_{index}.tiff", FileMode.Create))
                            {
                                // Encoding runs on the UI dispatcher.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    TiffBitmapEncoder encoder = new();
                                    encoder.Frames.Add(BitmapFrame.Create(line.Image));
                                    encoder.Save(stream);

                                    // The stream is closed inside the dispatcher call once the
                                    // image is saved. The surrounding await using then disposes it
                                    // again, which has no further effect on a FileStream.
                                    stream.Dispose();
                                });
                            }
                        }

                        // Data.csv's path is passed, so every row's Batch Name cell reads
                        // "Data.csv".
                        await textWriter.WriteLineAsync(BuildCsvLine(line, dataFileName, index));
                        index++;
                    }
                }


                // From here the new Data.csv refers to Image_{index} names that exist only in
                // Temp_Images until they are moved below.
                File.Copy(tempDataFileName, dataFileName, true);
                dataReplaced = true;

                var prevPath = selectedPath + "\\Images";

                var tempPath = selectedPath + "\\Temp_Images";

                // This leaves Images holding only this save's files: an existing folder is
                // emptied, including its subfolders.
                if (!Directory.Exists(prevPath))
                {
                    Directory.CreateDirectory(prevPath);
                }
                else
                {
                    DirectoryInfo prevDir = new DirectoryInfo(prevPath);
                    //Delete previous diretories
                    foreach (var file in prevDir.GetFiles())
                        file.Delete();
                    foreach (var dir in prevDir.GetDirectories())
                        dir.Delete(true);

                }

                // Temp_Images exists only if at least one row had a bitmap; otherwise Images stays
                // empty. Files are copied with overwrite, and the temp folder is then deleted with
                // its contents.
                if (Directory.Exists(tempPath))
                {
                    //Move Images from Temp_Images to Images

                    DirectoryInfo prevDir = new DirectoryInfo(tempPath);
                    foreach (var file in prevDir.GetFiles())
                        file.CopyTo(prevPath + "\\" + file.Name, true);
                    prevDir.Delete(true);
                }
                // The temp rows file is removed last, after the images are in place.
                File.Delete(tempDataFileName);

                return 0;
            }
            catch (Exception ex)
            {
                _loggingService.Log("Error Code [7] - " + ex.Message);
                _messageBoxService.ShowError("Error Code [7]");
                try
                {
                    stream?.Dispose();
                    File.Delete(tempDataFileName);
                    // The partly written temp image folder is dropped, unless Data.csv already
                    // refers to the new images, of which it then holds the only copy.
                    if (!dataReplaced)
                        Directory.Delete(selectedPath + "\\Temp_Images", true);
                }
                catch
                {
                }
                return 1;
            }
        });
    }


    /// <summary>
    /// Maps each header cell, trimmed, to its column index, ignoring case. If a title occurs twice
    /// the first column wins, because TryAdd keeps the existing key: "Date" at 2 and "date" at 40
    /// map to 2. The empty cell after the trailing delimiter maps "" to the last index.
    /// </summary>
    private static Dictionary<string, int> MapHeaderIndices(string[] splitLine)
    {
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < splitLine.Length; i++)
        {
            string header = splitLine[i].Trim();

            indices.TryAdd(header, i);
        }
        return indices;
    }

    /// <summary>
    /// Fields are found by header name, not by position. A file whose columns are in another order,
    /// or that lacks some columns, still loads, and a missing column leaves its field "". The image
    /// is passed in because no cell holds bitmap data.
    /// </summary>
    private static DataExportStructure ParseDataLine(
        string[] splitLine,
        Dictionary<string, int> headerIndices,
        BitmapSource image = null)
    {
        return new DataExportStructure()
        {
            BatchName = GetValue(splitLine, headerIndices, "Batch Name"),
            InstrumentSn = GetValue(splitLine, headerIndices, "Instrument SN"),
            Date = GetValue(splitLine, headerIndices, "Date"),
            Time = GetValue(splitLine, headerIndices, "Time"),
            Comment = GetValue(splitLine, headerIndices, "Comments"),
            UserColumn1 = GetValue(splitLine, headerIndices, "User_Column_1"),
            UserColumn2 = GetValue(splitLine, headerIndices, "User_Column_2"),
            UserColumn3 = GetValue(splitLine, headerIndices, "User_Column_3"),
            UserColumn4 = GetValue(splitLine, headerIndices, "User_Column_4"),
            UserColumn5 = GetValue(splitLine, headerIndices, "User_Column_5"),
            UserColumn6 = GetValue(splitLine, headerIndices, "User_Column_6"),
            UserColumn7 = GetValue(splitLine, headerIndices, "User_Column_7"),
            UserColumn8 = GetValue(splitLine, headerIndices, "User_Column_8"),
            UserColumn9 = GetValue(splitLine, headerIndices, "User_Column_9"),
            UserColumn10 = GetValue(splitLine, headerIndices, "User_Column_10"),
            Distance = GetValue(splitLine, headerIndices, "Distance"),
            Astm = GetValue(splitLine, headerIndices, "ASTM"),
            AutoExposure = GetValue(splitLine, headerIndices, "Auto Exposure"),
            AutoAlignment = GetValue(splitLine, headerIndices, "Auto Alignment"),
            H = GetValue(splitLine, headerIndices, "H"),
            S = GetValue(splitLine, headerIndices, "S"),
            Vt = GetValue(splitLine, headerIndices, "T"),
            Dt = GetValue(splitLine, headerIndices, "DT"),
            Tt = GetValue(splitLine, headerIndices, "TT"),
            W = GetValue(splitLine, headerIndices, "W"),
            C = GetValue(splitLine, headerIndices, "C"),
            Hh = GetValue(splitLine, headerIndices, "H_H"),
            Hv = GetValue(splitLine, headerIndices, "H_V"),
            Sh = GetValue(splitLine, headerIndices, "S_H"),
            Sv = GetValue(splitLine, headerIndices, "S_V"),
            Wh = GetValue(splitLine, headerIndices, "W_H"),
            Wv = GetValue(splitLine, headerIndices, "W_V"),
            Ch = GetValue(splitLine, headerIndices, "C_H"),
            Cv = GetValue(splitLine, headerIndices, "C_V"),
            Hh1 = GetValue(splitLine, headerIndices, "H_H1"),
            Hh2 = GetValue(splitLine, headerIndices, "H_H2"),
            Hh3 = GetValue(splitLine, headerIndices, "H_H3"),
            Hh4 = GetValue(splitLine, headerIndices, "H_H4"),
            Hv1 = GetValue(splitLine, headerIndices, "H_V1"),
            Hv2 = GetValue(splitLine, headerIndices, "H_V2"),
            Hv3 = GetValue(splitLine, headerIndices, "H_V3"),
            Sh1 = GetValue(splitLine, headerIndices, "S_H1"),
            Sh2 = GetValue(splitLine, headerIndices, "S_H2"),
            Sh3 = GetValue(splitLine, headerIndices, "S_H3"),
            Sh4 = GetValue(splitLine, headerIndices, "S_H4"),
            Sv1 = GetValue(splitLine, headerIndices, "S_V1"),
            Sv2 = GetValue(splitLine, headerIndices, "S_V2"),
            Sv3 = GetValue(splitLine, headerIndices, "S_V3"),
            T1 = GetValue(splitLine, headerIndices, "T1"),
            T2 = GetValue(splitLine, headerIndices, "T2"),
            T3 = GetValue(splitLine, headerIndices, "T3"),
            Wh1 = GetValue(splitLine, headerIndices, "W_H1"),
            Wh2 = GetValue(splitLine, headerIndices, "W_H2"),
            Wh3 = GetValue(splitLine, headerIndices, "W_H3"),
            Wh4 = GetValue(splitLine, headerIndices, "W_H4"),
            Wv1 = GetValue(splitLine, headerIndices, "W_V1"),
            Wv2 = GetValue(splitLine, headerIndices, "W_V2"),
            Wv3 = GetValue(splitLine, headerIndices, "W_V3"),
            Ch1 = GetValue(splitLine, headerIndices, "C_H1"),
            Ch2 = GetValue(splitLine, headerIndices, "C_H2"),
            Ch3 = GetValue(splitLine, headerIndices, "C_H3"),
            Ch4 = GetValue(splitLine, headerIndices, "C_H4"),
            Cv1 = GetValue(splitLine, headerIndices, "C_V1"),
            Cv2 = GetValue(splitLine, headerIndices, "C_V2"),
            Cv3 = GetValue(splitLine, headerIndices, "C_V3"),
            Image = image,
        };
    }

    /// <summary>
    /// A row shorter than the header yields "" for the columns it lacks. With a 20-cell row, "ASTM"
    /// at index 17 is read, but "H" at index 20 comes back empty.
    /// </summary>
    private static string GetValue(string[] splitLine, Dictionary<string,int> headerIndices, string header)
    {
        if (headerIndices.TryGetValue(header, out int index) && index < splitLine.Length)
        {
            return splitLine[index];
        }
        return "";
    }



    /// <summary>
    /// fileName is the full path. Returns the rows, or null in four cases: the file has at most one
    /// line, the rows would exceed the batch limit, no header line is found, or reading fails
    /// (error code 8).
    /// </summary>
    public static async Task<List<DataExportStructure>> LoadCsv(string fileName, int currentDataCount)
    {
        return await Task.Run(() =>
        {
            try
            {
                string[] lines = File.ReadAllLines(fileName);
                List<DataExportStructure> loadedData = new List<DataExportStructure>();


                if (lines.Length <= 1)
                {
                    return null;
                }

                // Every line after the first is counted as a sample, including blank lines and
                // lines before the header. If the limit were 100, with currentDataCount 90 and a
                // 12-line file, 90 + 11 = 101 exceeds it and the message reports 10 places left.
                if (currentDataCount + (lines.Length - 1) > AppService.BatchLimit)
                {
                    _loggingService.Log($"The number of samples to import will exceed the batch limit. Space left in batch = {AppService.BatchLimit - currentDataCount}");
                    _messageBoxService.ShowInformation("The number of samples to import will exceed the batch limit. Space left in batch = " + (AppService.BatchLimit - currentDataCount));
                    return null;
                }


                Dictionary<string, int> headerIndices = null;
                bool headerFound = false;



                // Lines before the header are skipped. The first line with a cell exactly equal to
                // "Batch Name", case included, becomes the header, and every line after it becomes
                // a row, blank lines too.
                foreach (string line in lines)
                {
                    string[] splitLine = SplitLine(line);

                    //Find Header 
                    if (!headerFound && splitLine.Contains("Batch Name"))
                    {
                        headerIndices = MapHeaderIndices(splitLine);
                        headerFound = true;
                        continue;
                    }
                    else if (headerFound)
                    {
                        var data = ParseDataLine(splitLine, headerIndices);
                        loadedData.Add(data);
                        continue;
                    }
                }
                // A file saved with another delimiter splits into single whole-line cells, none
                // equal to "Batch Name", so its load ends here.
                if (!headerFound)
                {
                    _loggingService.Log("Failed to find headers, Check if Delimiter matches File");
                    _messageBoxService.ShowInformation("Failed to find headers, Check if Delimiter matches File");
                    return null;
                }
                return loadedData;
            }
            catch (Exception ex)
            {
                _loggingService.Log("Error Code [8] - " + ex.Message);
                _messageBoxService.ShowError("Error Code [8]");
                return null;
            }
        });
    }

    /// <summary>
    /// Reads selectedPath\Data.csv and the TIFFs named in its Image number column from
    /// selectedPath\Images. A missing Data.csv returns null without a message; the other null cases
    /// match LoadCsv.
    /// </summary>
    public static async Task<List<DataExportStructure>?> LoadPrj(string selectedPath, int currentDataCount)
    {
        return await Task.Run(() =>
        {
            try
            {
                string dataFileName = selectedPath + "\\Data.csv";
                if (!File.Exists(dataFileName))
                    return null;

                string[] lines = File.ReadAllLines(dataFileName);
                List<DataExportStructure> loadedData = [];


                if (lines.Length <= 1)
                {
                    return null;
                }

                if (currentDataCount + (lines.Length - 1) > AppService.BatchLimit)
                {
                    _loggingService.Log($"The number of samples to import will exceed the batch limit. Space left in batch = {AppService.BatchLimit - currentDataCount}");
                    _messageBoxService.ShowInformation("The number of samples to import will exceed the batch limit. Space left in batch = " + (AppService.BatchLimit - currentDataCount));
                    return null;
                }
                Dictionary<string, int> headerIndices = null;
                // Stays -1 when the header has no Image number column, and rows then load without
                // bitmaps.
                int imageIndex = -1;
                bool headerFound = false;

                foreach (string line in lines)
                {
                    string[] splitLine = SplitLine(line);

                    //Find Header 
                    if (!headerFound && splitLine.Contains("Batch Name"))
                    {
                        headerIndices = MapHeaderIndices(splitLine);
                        headerFound = true;
                        imageIndex = headerIndices.GetValueOrDefault("Image number", -1);
                        continue;
                    }
                    else if (headerFound)
                    {
                        BitmapSource image = null;
                        if(imageIndex != -1)
                        {
                            // The cell names the file without its extension. "Image_3" opens
                            // Images\Image_3.tiff, while "N/A" or "" point to files that do not
                            // exist, which leaves image null.
                            string filename = splitLine[imageIndex];
                            var imagePath = selectedPath + "\\Images\\" + filename + ".tiff";
                            if (File.Exists(imagePath))
                            {
                                // Decoding runs on the UI dispatcher, as encoding does on save.
                                // OnLoad reads all pixels before the stream closes at the end of
                                // the lambda, and freezing lets the bitmap be used from other
                                // threads.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    using FileStream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read);
                                    var decoder = new TiffBitmapDecoder(
                                        stream,
                                        BitmapCreateOptions.PreservePixelFormat,
                                        BitmapCacheOption.OnLoad);
                                    // Only the first frame of the TIFF is kept.
                                    image = decoder.Frames[0];
                                    image.Freeze();
                                });
                            }
                        }

                        var data = ParseDataLine(splitLine, headerIndices, image);

                        loadedData.Add(data);
                        continue;
                    }
                }
                if (!headerFound)
                {
                    _loggingService.Log("Failed to find headers, Check if Delimiter matches File");
                    _messageBoxService.ShowInformation("Failed to find headers, Check if Delimiter matches File");
                    return null;
                }

                return loadedData;
            }
            catch (Exception ex)
            {
                _loggingService.Log("Error Code [8] - " + ex.Message);
                _messageBoxService.ShowError("Error Code [8]");
                return null;
            }
        });
    }
}
