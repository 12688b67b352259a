/*
 * Reads audiogram files in three formats (a line-based text export, a comma-separated table and an
 * XML document) into a FileAudiogramDataset of tone audiograms, speech test records and file
 * metadata. ParseFromfile picks a nested parser by file extension through GetParser, opens the
 * file and hands a StreamReader to that parser's GetCompleteAudiogramDataSet. Each parser turns
 * its source into flat pairs: a header (ear and transducer) with a row (frequency, level, masking,
 * response), or a test header with a test result. It passes these pairs to the shared
 * NormalizeAudiogramsData and NormalizeABTestRecords, which group them by header into Audiogram
 * and ABTestRecord objects. Malformed input mostly ends the whole parse with an
 * InvalidDataException rather than skipping the bad part.
 */
namespace DORRAVEL.InfoPredict.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using Models;
    using Models.Audiology;

    /// <summary>
    /// Base of the three format parsers: it holds the file path and the two normalization steps,
    /// while each subclass reads its own format in GetCompleteAudiogramDataSet.
    /// </summary>
    internal abstract class AudiogramParser : IDisposable
    {
        /// <summary>
        /// Grouping key for tone data; because this is a struct, GroupBy in NormalizeAudiogramsData
        /// compares ear and transducer by value, so every row with the same pair ends up in one
        /// Audiogram.
        /// </summary>
        protected struct HeaderData
        {
            internal Ear Ear;

            internal Transducer TransducerType;
        }

        /// <summary>
        /// One measured point before grouping; value equality also lets Distinct in
        /// NormalizeAudiogramsData drop rows that repeat exactly.
        /// </summary>
        protected struct RowData
        {
            internal int Frequency;

            internal int Level;

            /// <summary>
            /// Read only when IsMasked is true; Medrx rows that are not masked can still carry 0
            /// here, because a failed TryParse leaves its out value at 0.
            /// </summary>
            internal int? MaskingLevel;

            internal bool IsMasked;

            internal AudiogramResponse Response;
        }

        /// <summary>
        /// Of the shown parsers, only Medrx reads the path afterwards, to take the name and
        /// creation time from the file itself.
        /// </summary>
        internal AudiogramParser(string filePath)
        {
            FilePath = filePath;
        }

        internal string FilePath { get; }

        /// <summary>
        /// Both producers divide the stored percentage by 100, so Percentage is a fraction, for
        /// example 88% becomes 0.88.
        /// </summary>
        protected struct TestResult
        {
            internal double Percentage;

            internal int Level;

            internal bool IsCalculated;
        }

        /// <summary>
        /// Grouping key for speech results; like HeaderData it compares by value, so results that
        /// share all four fields form one ABTestRecord.
        /// </summary>
        protected struct ABHeaderTestData
        {
            internal Ear Ear;

            internal Transducer TransducerType;

            internal bool IsAided;

            internal ABTestType TestType;
        }

        /// <summary>
        /// During normalization only NoResponse changes a threshold; every other value is stored as
        /// a response. Medrx drops CouldNotTest and DidNotTest rows, and NotSupported marks its
        /// two-column rows that carry no response field.
        /// </summary>
        protected enum AudiogramResponse
        {
            Unknown,

            NotSupported,

            Response,

            NoResponse,

            CouldNotTest,

            DidNotTest,
        }

        /// <summary>
        /// GetParser throws for an unknown extension before any file is opened; the using blocks
        /// close the reader and stream whether parsing returns or throws.
        /// </summary>
        internal static FileAudiogramDataset ParseFromfile(string fileName)
        {
            using (AudiogramParser parser = GetParser(fileName))
            {
                using (FileStream fileStream = File.OpenRead(fileName))
                {
                    using (StreamReader reader = new StreamReader(fileStream))
                    {
                        return parser.GetCompleteAudiogramDataSet(reader);
                    }
                }
            }
        }

        /// <summary>
        /// The extension comes with its leading dot and is compared with the default ordinal,
        /// case-sensitive Equals, so "scan.XML" matches no parser and throws NotSupportedException.
        /// </summary>
        internal static AudiogramParser GetParser(string fileName)
        {
            if (Unity.SupportedFileExtension.Equals(Path.GetExtension(fileName)))
            {
                return new Unity(fileName);
            }

            if (Medrx.SupportedFileExtension.Equals(Path.GetExtension(fileName)))
            {
                return new Medrx(fileName);
            }

            if (Otovation.SupportedFileExtension.Equals(Path.GetExtension(fileName)))
            {
                return new Otovation(fileName);
            }

            throw new NotSupportedException("File extension not Supported");
        }

        internal abstract FileAudiogramDataset GetCompleteAudiogramDataSet(StreamReader reader);

        /// <summary>
        /// Groups pairs first by header and then by frequency, so one AudiogramPoint is made for
        /// each frequency within each ear and transducer. Example: at 1000 Hz an unmasked row of 30
        /// with response R and a masked row of 45 masked at 60 with NR give AudiogramPoint(1000,
        /// Threshold(30, false), MaskedThreshold(45, 60, true)).
        /// </summary>
        protected IReadOnlyCollection<Audiogram> NormalizeAudiogramsData(IEnumerable<Tuple<HeaderData, RowData>> allData)
        {
            var headerToRowDataDictionary =
                allData.GroupBy(arg => arg.Item1)
                    .ToDictionary(kList => kList.Key, kList => kList.ToList().Select(arg => arg.Item2));

            var audiograms = new List<Audiogram>();

            foreach (var headerToRowDataPair in headerToRowDataDictionary)
            {
                var audiogramPoints = new List<AudiogramPoint>();
                var groupByFrequencyDictionary =
                    headerToRowDataPair.Value.GroupBy(arg => arg.Frequency).ToDictionary(arg => arg.Key, arg => arg.ToList());
                foreach (var frequency in groupByFrequencyDictionary.Keys)
                {
                    // Exact duplicates are removed here, but differing rows at one frequency are
                    // not merged: the last unmasked row becomes the threshold and the last masked
                    // row becomes the masked threshold.
                    var rows = groupByFrequencyDictionary[frequency].Distinct();
                    MaskedThreshold masked = null;
                    Threshold threshold = null;
                    foreach (var row in rows)
                    {
                        if (row.IsMasked)
                        {
                            // Every parser here sets IsMasked only when it has a masking level, so
                            // Value is present on this branch.
                            masked = new MaskedThreshold(row.Level, row.MaskingLevel.Value,
                                row.Response == AudiogramResponse.NoResponse);
                        }
                        else
                        {
                            threshold = new Threshold(
                                row.Level,
                                row.Response == AudiogramResponse.NoResponse);
                        }
                    }

                    // Either threshold may still be null, for example when a frequency has only
                    // masked rows.
                    audiogramPoints.Add(new AudiogramPoint(
                        frequency,
                        threshold,
                        masked));
                }

                audiograms.Add(new Audiogram(
                    audiogramPoints,
                    headerToRowDataPair.Key.TransducerType,
                    headerToRowDataPair.Key.Ear));
            }

            return audiograms;
        }

        /// <summary>
        /// Groups results by test header into one record each, keeping the input order inside a
        /// group; unlike tone rows, duplicates are not removed.
        /// </summary>
        protected IReadOnlyCollection<ABTestRecord> NormalizeABTestRecords(IEnumerable<Tuple<ABHeaderTestData, TestResult>> allABTestData)
        {
            var records = new List<ABTestRecord>();
            foreach (var kvp in allABTestData.GroupBy(arg => arg.Item1)
                .ToDictionary(kList => kList.Key, kList => kList.ToList().Select(arg => arg.Item2)))
            {
                var results = new List<ABTestResult>();
                foreach (var testData in kvp.Value)
                {
                    results.Add(new ABTestResult(testData.Level, testData.Percentage, testData.IsCalculated));
                }

                records.Add(new ABTestRecord(
                    kvp.Key.TestType,
                    kvp.Key.Ear,
                    kvp.Key.TransducerType,
                    kvp.Key.IsAided,
                    results));
            }

            return records;
        }

        /// <summary>
        /// Nothing to release: ParseFromfile owns and closes the file stream and reader.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Reads a text export in which a section header line is followed by comma-separated data
        /// rows up to a blank line or the end of the file; a word recognition result stands alone
        /// on one line.
        /// </summary>
        internal class Medrx : AudiogramParser
        {
            /// <summary>
            /// Matches a tone section header such as "Air Conduction, Masked Left Ear": group 1 is
            /// Bone or Air, group 2 is the ear, and the character class lets descriptors sit
            /// between them.
            /// </summary>
            private static readonly Regex StartSeries =
                new Regex(@"^\s*(Bone|Air) [cC]onduction[,a-zA-Z0-9=% -]*(Left|Right) Ear");

            /// <summary>
            /// Uncomfortable-level sections are recognised only so that their rows can be read and
            /// thrown away.
            /// </summary>
            private static readonly Regex UncomfortableSeries = new Regex(@"Uncomfortable level, (Left|Right) Ear");

            /// <summary>
            /// Not anchored, so the label may appear anywhere in the line; group 2 gives the aided
            /// state and group 3 the ear.
            /// </summary>
            private static readonly Regex ABHeaderSeries = new Regex("(WR) (Unaided|Aided) (Left|Right|Both)");

            /// <summary>
            /// The groups are percent, level and an optional second level. For "88% at 40/50dB",
            /// group 1 is 88, group 2 is 40 and group 3 is 50. Only groups 1 and 2 are used; the
            /// percent is stored as a fraction, as Unity stores it.
            /// </summary>
            private static readonly Regex ABRowSeries =
                new Regex("([0-9]{1,3})% at ([0-9]{1,3})/?([0-9]{1,3})?dB");

            /// <summary>
            /// GetRowsData keeps only rows whose response is in this set, so CouldNotTest and
            /// DidNotTest rows are dropped silently.
            /// </summary>
            private AudiogramResponse[] validResponses = new[]
            {
                AudiogramResponse.Response, AudiogramResponse.NotSupported, AudiogramResponse.NoResponse
            };

            internal Medrx(string filePath)
                : base(filePath)
            {
            }

            internal static string SupportedFileExtension => ".txt";

            /// <summary>
            /// The patient name is the file name without extension, read as a single name, and the
            /// date is the file system creation time; subject id, tester and licence stay null for
            /// this format.
            /// </summary>
            private AudiogramFileMetadata ExtractMetaData()
            {
                var name = Name.FromSingleName(Path.GetFileNameWithoutExtension(FilePath));
                var creationDate = File.GetCreationTime(FilePath);
                return new AudiogramFileMetadata(name, null, null, null, creationDate);
            }

            /// <summary>
            /// Succeeds only when the label and a value sit on the same line. Example: "WR Unaided
            /// Left 88% at 40/50dB" gives the left ear, not aided, level 40 and percentage 0.88. A
            /// "Both" ear throws instead of returning false, which aborts the whole file.
            /// </summary>
            private static bool TryParseABTest(string line, out Tuple<ABHeaderTestData, TestResult> result)
            {
                ABHeaderTestData headerdata = new ABHeaderTestData();
                TestResult testResult = new TestResult();
                // Sets the out value first so it is assigned on the false path too.
                result = Tuple.Create(headerdata, testResult);

                var headerSeries = ABHeaderSeries.Match(line);
                var abTestValues = ABRowSeries.Match(line);

                // return false if match was unsuccessful
                if (!headerSeries.Success || !abTestValues.Success)
                {
                    return false;
                }

                if (headerSeries.Groups[3].Value == "Both")
                {
                    throw new InvalidDataException("Not Able To Parse " + line + " in AB Test Results");
                }

                var isUnaided = headerSeries.Groups[2].Value == "Unaided";
                var isLeft = headerSeries.Groups[3].Value == "Left";
                var level = int.Parse(abTestValues.Groups[2].Value);
                var percentage = double.Parse(abTestValues.Groups[1].Value) / 100d;

                // This format yields only air-conduction word recognition results.
                headerdata = new ABHeaderTestData
                {
                    Ear = isLeft ? Ear.Left : Ear.Right,
                    IsAided = !isUnaided,
                    TransducerType = Transducer.AirConduction,
                    TestType = ABTestType.Word_Recognition
                };

                testResult = new TestResult
                {
                    IsCalculated = false,
                    Level = level,
                    Percentage = percentage
                };

                result = Tuple.Create(headerdata, testResult);

                return true;
            }

            /// <summary>
            /// Always returns true; the caller passes only successful StartSeries matches. The ear
            /// is parsed case-insensitively from group 2, and anything other than "Bone" counts as
            /// air.
            /// </summary>
            private static bool TryParseHeader(Match headerSeries, out HeaderData headerData)
            {
                Transducer transducer = Transducer.AirConduction;
                var ear = (Ear)Enum.Parse(typeof(Ear), headerSeries.Groups[2].Value, true);
                if (headerSeries.Groups[1].Value == "Bone")
                {
                    transducer = Transducer.BoneConduction;
                }
                else
                {
                    transducer = Transducer.AirConduction;
                }

                headerData = new HeaderData
                {
                    Ear = ear,
                    TransducerType = transducer
                };

                return true;
            }

            /// <summary>
            /// Must be called right after a header line has been read. Reads rows until a blank
            /// line or the end of the stream; the blank line is consumed, so the caller resumes
            /// after it. Any other line throws, so a header followed straight by a blank line
            /// fails.
            /// </summary>
            private List<RowData> GetRowsData(StreamReader reader)
            {
                var rows = new List<RowData>();
                var line = reader.ReadLine();
                do
                {
                    RowData result;
                    if (TryParseDataLine(line, out result))
                    {
                        if (validResponses.Contains(result.Response))
                        {
                            rows.Add(result);
                        }
                    }
                    else
                    {
                        throw new InvalidDataException("Expected Row Data but found Blank");
                    }

                    // Checks EndOfStream before reading so that the end of the file ends the block
                    // just as a blank line does.
                    line = reader.EndOfStream ? null : reader.ReadLine();
                }
                while (line != null && line.Length != 0);

                return rows;
            }

            /// <summary>
            /// Accepts "freq, level" or "freq, level, masking, response". "500, 20" gives an
            /// unmasked row marked NotSupported; "1000, 35, , R" gives an unmasked response at 35;
            /// "1000, 50, 70, NR" gives a masked no-response at 50 masked at 70. Returns false only
            /// when the first two fields are not integers or fewer than two fields exist.
            /// </summary>
            private static bool TryParseDataLine(string line, out RowData result)
            {
                result = new RowData();

                // frequency, levelDb[, maskingLevelDb, response]
                var tokens = line.Split(',');
                int freq;
                int levelDb;
                if (tokens.Length >= 2 && int.TryParse(tokens[0].Trim(), out freq)
                       && int.TryParse(tokens[1].Trim(), out levelDb))
                {
                    if (tokens.Length > 2)
                    {
                        bool isMasked = int.TryParse(tokens[2].Trim(), out int maskingLevelDb);
                        var response = AudiogramResponse.Unknown;
                        if (!TryParseResponse(tokens[3], out response))
                        {
                            throw new InvalidDataException("Expected Response was not valid");
                        }

                        result = new RowData
                        {
                            Frequency = freq,
                            Level = levelDb,
                            MaskingLevel = maskingLevelDb,
                            IsMasked = isMasked,
                            Response = response
                        };
                    }
                    else
                    {
                        result = new RowData
                        {
                            Frequency = freq,
                            Level = levelDb,

                            MaskingLevel = null,
                            IsMasked = false,
                            Response = AudiogramResponse.NotSupported
                        };
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// The codes are matched exactly after trimming and are case-sensitive; an unknown code
            /// throws, so this never returns false.
            /// </summary>
            private static bool TryParseResponse(string audiogramResponse, out AudiogramResponse response)
            {
                var responseString = audiogramResponse.Trim();
                if (responseString == "NR")
                {
                    response = AudiogramResponse.NoResponse;
                }
                else if (responseString == "R")
                {
                    response = AudiogramResponse.Response;
                }
                else if (responseString == "CNT")
                {
                    response = AudiogramResponse.CouldNotTest;
                }
                else if (responseString == "DNT")
                {
                    response = AudiogramResponse.DidNotTest;
                }
                else
                {
                    throw new InvalidDataException("Response Field Contains invalid Reponse String");
                }

                return true;
            }

            /// <summary>
            /// Sorts each line as a tone header, an uncomfortable-level header, a speech result, or
            /// other text. Header lines pull their rows in through GetRowsData, and other text such
            /// as titles or blank lines is ignored. Aided speech results are discarded. The file
            /// needs at least one tone header, and an empty file throws on the first read.
            /// </summary>
            internal override FileAudiogramDataset GetCompleteAudiogramDataSet(StreamReader reader)
            {
                var parsedOneheader = false;
                var fileMetaData = ExtractMetaData();
                var nextLine = reader.ReadLine() ?? throw new InvalidDataException("File shouldnt Be Blank");

                var allRowDataList = new List<Tuple<HeaderData, RowData>>();
                List<Tuple<ABHeaderTestData, TestResult>> allABTestResults = new List<Tuple<ABHeaderTestData, TestResult>>();

                do
                {
                    var match = StartSeries.Match(nextLine);

                    if (match.Success && TryParseHeader(match, out HeaderData header))
                    {
                        parsedOneheader = true;
                        allRowDataList.AddRange(
                            GetRowsData(reader)
                            .Select(arg => new Tuple<HeaderData, RowData>(header, arg)));
                    }
                    else if (UncomfortableSeries.Match(nextLine).Success)
                    {
                        GetRowsData(reader);
                    }
                    else if (TryParseABTest(nextLine, out Tuple<ABHeaderTestData, TestResult> result))
                    {
                        if (!result.Item1.IsAided)
                        {
                            allABTestResults.Add(result);
                        }
                    }
                    else
                    {
                        // A line that parses as a data row outside any section means its rows have
                        // no header, so the file is rejected.
                        if (TryParseDataLine(nextLine, out RowData _))
                        {
                            throw new InvalidDataException("Row Doesnt Have any Header");
                        }
                    }

                    nextLine = reader.EndOfStream ? null : reader.ReadLine();
                }
                while (nextLine != null);

                // A file holding only speech results or uncomfortable-level sections is rejected.
                if (!parsedOneheader)
                {
                    throw new InvalidDataException("File does not contain a valid header.");
                }

                var audiograms = NormalizeAudiogramsData(allRowDataList);
                var abRecords = NormalizeABTestRecords(allABTestResults);

                return new FileAudiogramDataset(audiograms, abRecords, fileMetaData);
            }
        }

        /// <summary>
        /// Reads a comma-separated table with one fixed 20-column title line; each following line
        /// is one measured point, and the metadata comes from the first data line.
        /// </summary>
        internal class Otovation : AudiogramParser
        {
            /// <summary>
            /// Zero-based column indexes; lines are split on every comma, so these indexes hold
            /// only when no field itself contains a comma.
            /// </summary>
            private const int EAR_COLUMN = 9;
            private const int TEST_TYPE_COLUMN = 10;
            private const int MASKING_COLUMN = 11;
            private const int FREQ_COLUMN = 7;
            private const int LEVEL_DB_COLUMN = 15;
            private const int RESULT_STATUS_COLUMN = 16;
            private const int MASKING_VALUE_COLUMN = 12;
            private const int TESTERNAME_COLUMN = 0;
            private const int LICENSE_NUMBER_COLUMN = 1;
            private const int SUBJECT_ID_COLUMN = 2;
            private const int SUBJECT_FIRSTNAME_COLUMN = 3;
            private const int SUBJECT_LASTNAME_COLUMN = 4;
            private const int DATE_COLUMN = 13;
            private const int TIME_COLUMN = 14;


            /// <summary>
            /// Requires exactly 20 columns and exact titles in five of them; the name, ID and date
            /// columns are not checked. A null line means the file is empty.
            /// </summary>
            private void ThrowIfInvalidHeader(string line)
            {
                if (line == null)
                {
                    throw new InvalidDataException("Audiogram Cannot be Blank");
                }

                var lineSplitByCommas = line.Split(',');

                if (lineSplitByCommas.Count() != 20
                    || lineSplitByCommas[EAR_COLUMN] != "Ear"
                    || lineSplitByCommas[MASKING_COLUMN] != "Masking"
                    || lineSplitByCommas[FREQ_COLUMN] != "Freq (Hz)"
                    || lineSplitByCommas[LEVEL_DB_COLUMN] != "Level (dB)"
                    || lineSplitByCommas[RESULT_STATUS_COLUMN] != "Result Status")
                {
                    throw new InvalidDataException("Header not in Right Format");
                }
            }

            internal static string SupportedFileExtension => ".csv";

            internal Otovation(string filePath)
                : base(filePath)
            {
            }

            /// <summary>
            /// Enum.Parse ignores case here and also accepts numeric strings; a failure is caught
            /// and returned as false, so the caller raises InvalidDataException.
            /// </summary>
            private bool TryParseEar(string value, out Ear result)
            {
                result = Ear.Left;

                try
                {
                    result = (Ear)Enum.Parse(typeof(Ear), value, true);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Matches by case-sensitive prefix; unlike the XML parser, air maps to AirConduction
            /// and not to Headphones.
            /// </summary>
            private bool TryParseTransducer(string value, out Transducer result)
            {
                result = Transducer.AirConduction;

                if (value.StartsWith("Air"))
                {
                    result = Transducer.AirConduction;
                }
                else if (value.StartsWith("Bone"))
                {
                    result = Transducer.BoneConduction;
                }
                else
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// "Determined" is a response and "NotDetermined" is a no-response; the match is exact
            /// and case-sensitive.
            /// </summary>
            private bool TryParseNoResponse(string value, out AudiogramResponse response)
            {
                response = AudiogramResponse.Unknown;

                if (value == "Determined")
                {
                    response = AudiogramResponse.Response;
                }
                else if (value == "NotDetermined")
                {
                    response = AudiogramResponse.NoResponse;
                }
                else
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Fails on a blank or non-integer value; int.TryParse itself allows surrounding
            /// whitespace.
            /// </summary>
            private bool TryParseMaskedLevel(string value, out int? result)
            {
                result = null;

                int temp;
                if (value.Trim().Length > 0 && int.TryParse(value, out temp))
                {
                    result = temp;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Lazy: lines are read only as the sequence is enumerated, so it must be consumed
            /// before the reader is closed, which GetCompleteAudiogramDataSet does with ToList.
            /// </summary>
            private IEnumerable<string> GetAllLines(StreamReader r)
            {
                while (!r.EndOfStream)
                {
                    yield return r.ReadLine();
                }
            }

            /// <summary>
            /// TryParsePointFromCsvLine either returns true or throws, so each line gives one pair
            /// or aborts the parse.
            /// </summary>
            private IEnumerable<Tuple<HeaderData, RowData>> GetAllPoints(IEnumerable<string> csvLines)
            {
                foreach (var line in csvLines)
                {
                    Tuple<HeaderData, RowData> data;

                    if (TryParsePointFromCsvLine(line.Split(','), out data))
                    {
                        yield return data;
                    }
                }
            }

            /// <summary>
            /// Takes the first element without losing it: the returned sequence yields that element
            /// and then continues the same enumerator, so it can be enumerated only once. For an
            /// empty input the value is default (null for strings) and the sequence is empty.
            /// </summary>
            internal static IEnumerable<T> Peek<T>(IEnumerable<T> input, out T value)
            {
                var enumerator = input.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    value = default(T);
                    return Enumerable.Empty<T>();
                }

                value = enumerator.Current;
                return ConcatEnumerator(value, enumerator);
            }

            private static IEnumerable<T> ConcatEnumerator<T>(T first, IEnumerator<T> subsequent)
            {
                yield return first;
                while (subsequent.MoveNext())
                {
                    yield return subsequent.Current;
                }
            }

            /// <summary>
            /// Reads subject and tester from one row; IDs that are not integers become null, while
            /// a bad date throws from ParseOtovationDateTime.
            /// </summary>
            private AudiogramFileMetadata GetMetadataFromDataRowTokens(string[] dataRowTokens)
            {
                var firstName = dataRowTokens[SUBJECT_FIRSTNAME_COLUMN];
                var lastName = dataRowTokens[SUBJECT_LASTNAME_COLUMN];

                var isSuccess = int.TryParse(dataRowTokens[SUBJECT_ID_COLUMN], out int subjectId);

                var testerName = dataRowTokens[TESTERNAME_COLUMN];
                var isTesterIdSuccess = int.TryParse(dataRowTokens[LICENSE_NUMBER_COLUMN], out int testerLicenseNumber);

                Name name = Name.FromTwoPartName(firstName, lastName);
                Name tester = Name.FromSingleName(testerName);
                var date = ParseOtovationDateTime(dataRowTokens);

                return new AudiogramFileMetadata(name, isSuccess ? subjectId : (int?)null, tester, isTesterIdSuccess ? testerLicenseNumber : (int?)null, date);
            }

            /// <summary>
            /// The masking column is parsed as a bool, and a value that does not parse counts as
            /// unmasked; the masking value is read only for masked rows. Frequency and level use
            /// int.Parse, so a non-integer there throws FormatException rather than returning
            /// false.
            /// </summary>
            private bool TryParsePointFromCsvLine(string[] tokens, out Tuple<HeaderData, RowData> result)
            {
                result = null;

                var transducerType = Transducer.AirConduction;

                int? maskingLevel = null;

                var response = AudiogramResponse.Unknown;

                var isMaskingParsed = bool.TryParse(tokens[MASKING_COLUMN], out var isMasked);
                if (!TryParseEar(tokens[EAR_COLUMN], out var ear)
                    || !TryParseTransducer(tokens[TEST_TYPE_COLUMN], out transducerType)
                    || (isMaskingParsed && isMasked && !TryParseMaskedLevel(tokens[MASKING_VALUE_COLUMN], out maskingLevel))
                    || !TryParseNoResponse(tokens[RESULT_STATUS_COLUMN], out response))
                {
                    throw new InvalidDataException("Could Not Parse Row for Otovation File");
                }

                var row = new RowData
                {
                    Frequency = int.Parse(tokens[FREQ_COLUMN]),
                    Level = int.Parse(tokens[LEVEL_DB_COLUMN]),
                    IsMasked = isMasked,
                    MaskingLevel = maskingLevel,
                    Response = response
                };

                var header = new HeaderData { Ear = ear, TransducerType = transducerType };

                result = new Tuple<HeaderData, RowData>(header, row);
                return true;
            }

            /// <summary>
            /// Builds an ISO-style string for DateTime.Parse: single digits are padded first, so
            /// "d/m/yyyy" becomes "dd/mm/yyyy", which is reordered to "yyyy-mm-dd", joined with "T"
            /// and the padded time ("h:m" becomes "hh:mm"). The reorder reads the date as day,
            /// month, year.
            /// </summary>
            internal static DateTime ParseOtovationDateTime(string[] dataRow)
            {
                // Single-digit days, months, hours and minutes get a leading zero.
                var singleDigitRegex = new Regex(@"\b(\d)\b");
                var dateString = dataRow[DATE_COLUMN];
                var timeString = dataRow[TIME_COLUMN];
                var dateRegex = new Regex(@"(\d{2})/(\d{2})/(\d{4})");
                return DateTime.Parse(
                    dateRegex.Replace(
                        singleDigitRegex.Replace(
                            dateString,
                            @"0$1"),
                        @"$3-$2-$1") + "T"
                    + singleDigitRegex.Replace(
                            timeString,
                            @"0$1"));
            }
            
            private static readonly Func<KeyValuePair<Ear, IEnumerable<AudiogramPoint>>, Ear> keySelector =
                kv => kv.Key;

            private static readonly Func<KeyValuePair<Ear, IEnumerable<AudiogramPoint>>, IEnumerable<AudiogramPoint>>
                baseAudiogramFilter = kv => kv.Value;

            /// <summary>
            /// Checks the title line, peeks at the first data line for metadata, then parses every
            /// line including that one; this format yields no speech records.
            /// </summary>
            internal override FileAudiogramDataset GetCompleteAudiogramDataSet(StreamReader reader)
            {
                ThrowIfInvalidHeader(reader.ReadLine());
                var dataLines = Peek(GetAllLines(reader), out var firstDataLine);
                if (firstDataLine == null)
                {
                    throw new InvalidDataException("Expected a Row data but got blank");
                }

                var metadata = GetMetadataFromDataRowTokens(firstDataLine.Split(','));
                // ToList reads all remaining lines while the reader is still open.
                var allPoints = GetAllPoints(dataLines.ToList()).ToList();
                var audiograms = NormalizeAudiogramsData(allPoints);

                return new FileAudiogramDataset(audiograms, Enumerable.Empty<ABTestRecord>().ToList(), metadata);
            }
        }

        /// <summary>
        /// Reads an XML export; only the last Action element is used, and tone and speech
        /// audiograms below it are read separately.
        /// </summary>
        internal class Unity : AudiogramParser
        {
            internal static string SupportedFileExtension => ".xml";

            internal Unity(string filePath)
                : base(filePath)
            {
            }

            /// <summary>
            /// Element names and value tokens of the XML format; numbered names are built from a
            /// base name plus 1 or 2.
            /// </summary>
            private static class XmlTokens
            {
                internal const string ActionToken = "Action";

                internal const string ActionCreationDate = "CreateDate";

                internal const string AudiogramToken = "AudiogramOfTonePoint";

                internal const string MeasurementConditionsToken = "MeasurementConditions";

                private const string SignalTypeBase = "SignalType";

                private const string SignalOutputBase = "SignalOutput";

                internal const string Left = "L";

                internal const string Right = "R";

                internal const string Binaural = "Bin";

                internal const string Points = "Points";

                internal const string TonePoint = "TonePoint";

                private const string PointIntensityBase = "Intensity";

                internal const string Frequency = "Freq1";

                internal const string PointStatus = "Status";

                internal const string NoStatus = "NoStatus";

                internal const string NoResponse = "NoResponse";

                internal const string FirstName = "FirstName";

                internal const string LastName = "LastName";

                internal const string PatientNumber = "Number";

                internal const string ClinicianName = "Name";

                internal const string Patient = "Patient";

                internal const string SpeechSRTToken = "AudiogramOfSpeechPoint";

                internal const string AidedCondToken = "Condition";

                internal const string SpeechPointToken = "SpeechPoint";

                internal const string ScorePercentToken = "ScorePct";

                internal const string IsCalculatedToken = "IsCalculated";

                /// <summary>
                /// Keyed by the first two characters of a signal output token; note that "AC" maps
                /// to Headphones here.
                /// </summary>
                internal static Dictionary<string, Transducer> ConductionTypeTokens = new Dictionary<string, Transducer>
                {
                    { "AC", Transducer.Headphones },
                    { "BC", Transducer.BoneConduction },
                    { "IP", Transducer.InsertPhone }
                };

                /// <summary>
                /// Only 1 and 2 are allowed, for example ("Intensity", 1) gives "Intensity1"; any
                /// other number throws ArgumentOutOfRangeException.
                /// </summary>
                private static string getNumberedToken(string baseToken, int number)
                {
                    if (number < 1 || number > 2)
                    {
                        throw new ArgumentOutOfRangeException(nameof(number));
                    }

                    return baseToken + number;
                }

                internal static string GetSignalType(int number)
                {
                    return getNumberedToken(SignalTypeBase, number);
                }

                internal static string GetSignalOutput(int number)
                {
                    return getNumberedToken(SignalOutputBase, number);
                }

                internal static string GetPointIntensity(int number)
                {
                    return getNumberedToken(PointIntensityBase, number);
                }

                // aided condition token
                internal static string GetAidedToken(int number)
                {
                    return getNumberedToken(AidedCondToken, number);
                }
            }

            /// <summary>
            /// Takes ear and transducer from SignalOutput1 through TryParseHeader, so a binaural
            /// speech audiogram returns false and is skipped. Any Condition1 value other than
            /// exactly "UnAided" counts as aided, and the type is always sentence recognition.
            /// Single throws when the element is missing or repeated.
            /// </summary>
            private bool TryParseABHeader(XElement mmtCondElement, out ABHeaderTestData abHeader)
            {
                abHeader = new ABHeaderTestData();
                if (!TryParseHeader(
                        mmtCondElement.Descendants(XmlTokens.GetSignalOutput(1)).Single().Value,
                        out HeaderData header))
                {
                    return false;
                }

                var aidedstatus = mmtCondElement.Descendants(XmlTokens.GetAidedToken(1)).Single().Value;

                abHeader = new ABHeaderTestData
                {
                    Ear = header.Ear,
                    IsAided = aidedstatus != "UnAided",
                    TransducerType = header.TransducerType,
                    TestType = ABTestType.Sentence_Recognition
                };

                return true;
            }

            /// <summary>
            /// Intensity is stored in tenths of a dB and rounded: 452 gives 45.2, then 45. Values
            /// that fail to parse silently become 0 or false, unlike tone intensities, which throw.
            /// </summary>
            private IEnumerable<TestResult> getSRTResults(XElement points)
            {
                foreach (var testPoint in points.Descendants(XmlTokens.SpeechPointToken))
                {
                    int.TryParse(testPoint.Element(XmlTokens.GetPointIntensity(1)).Value, out int level);
                    double.TryParse(testPoint.Element(XmlTokens.ScorePercentToken).Value, out double score);
                    bool.TryParse(testPoint.Element(XmlTokens.IsCalculatedToken).Value, out bool isCalculated);
                    yield return new TestResult
                    {
                        Level = (int)Math.Round((double)level / 10),
                        Percentage = score / 100d,
                        IsCalculated = isCalculated
                    };
                }
            }

            /// <summary>
            /// Checks only what the later reads need: name and number under the first Patient,
            /// CreateDate on the last Action, and for each tone audiogram under that Action its
            /// points, signal types, signal outputs, frequency, status and both intensities. Speech
            /// audiograms are not checked here.
            /// </summary>
            private void ThrowIfInvalid(XDocument doc)
            {
                var patient = doc.Descendants(XmlTokens.Patient).FirstOrDefault();
                if (patient == null || patient.Element(XmlTokens.FirstName) == null
                                    || patient.Element(XmlTokens.LastName) == null
                                    || patient.Element(XmlTokens.PatientNumber) == null)
                {
                    throw new InvalidDataException(
                        "XML Document is Missing Data Like First Name/Last Name/PatientNumber");
                }

                var action = doc.Descendants(XmlTokens.ActionToken).LastOrDefault();
                if (action == null || action.Element(XmlTokens.ActionCreationDate) == null)
                {
                    throw new InvalidDataException("XML Document is Missing Data Like Create Date");
                }

                if (!action.Descendants(XmlTokens.AudiogramToken).Any())
                {
                    return;
                }

                foreach (var eachAudiogram in action.Descendants(XmlTokens.AudiogramToken))
                {
                    var testPoints = eachAudiogram.Descendants(XmlTokens.TonePoint);
                    if (!testPoints.Any())
                    {
                        throw new InvalidDataException("XML Document is Missing Data Like Audiogram Tone Points");
                    }

                    var testCondtions = eachAudiogram.Descendants(XmlTokens.MeasurementConditionsToken).FirstOrDefault();
                    if (testCondtions == null || testCondtions.Element(XmlTokens.GetSignalType(1)) == null
                                              || testCondtions.Element(XmlTokens.GetSignalType(2)) == null
                                              || testCondtions.Element(XmlTokens.GetSignalOutput(1)) == null
                                              || testCondtions.Element(XmlTokens.GetSignalOutput(2)) == null)
                    {
                        throw new InvalidDataException(
                            "XML Document is Missing Data Like Measurement Conditions/Signal Type/Signal Outputs");
                    }

                    foreach (var point in testPoints)
                    {
                        if (point.Element(XmlTokens.Frequency) == null
                            || point.Element(XmlTokens.PointStatus) == null
                            || point.Element(XmlTokens.GetPointIntensity(1)) == null
                            || point.Element(XmlTokens.GetPointIntensity(2)) == null)
                        {
                            throw new InvalidDataException("XML Document is Missing Data Like Frequency/Point Status/Intensity");
                        }
                    }
                }
            }

            /// <summary>
            /// Single throws if FirstName, LastName or Number occurs more than once anywhere in the
            /// document, though ThrowIfInvalid looks only at the first Patient. The clinician is
            /// the first Name element anywhere, the licence is always null, and an unparseable
            /// patient number or date becomes null.
            /// </summary>
            private AudiogramFileMetadata GetMetadataInfo(XDocument xDoc)
            {
                var firstName = xDoc.Descendants(XmlTokens.FirstName).Single().Value;
                var lastName = xDoc.Descendants(XmlTokens.LastName).Single().Value;

                var isSuccess = int.TryParse(xDoc.Descendants(XmlTokens.PatientNumber).Single().Value, out int patientId);

                var dateconversionSuccess = DateTime.TryParse(
                    xDoc.Descendants(XmlTokens.ActionToken).Last().Elements(XmlTokens.ActionCreationDate).FirstOrDefault()?.Value, out DateTime date);

                return new AudiogramFileMetadata(
                    Name.FromTwoPartName(firstName, lastName),
                    isSuccess ? patientId : (int?)null,
                    xDoc.Descendants(XmlTokens.ClinicianName).Any()
                        ? Name.FromSingleName(xDoc.Descendants(XmlTokens.ClinicianName).First().Value)
                        : (Name?)null,
                    null,
                    dateconversionSuccess ? date : (DateTime?)null);
            }

            /// <summary>
            /// Accepts tokens made of exactly a two-letter transducer code plus an ear letter, for
            /// example "ACL" gives Headphones and left, and "BCR" gives bone conduction and right.
            /// A token ending in "Bin" returns false so the caller skips it; other unknown tokens
            /// throw ArgumentException. Substring runs first, so a token shorter than two
            /// characters throws ArgumentOutOfRangeException.
            /// </summary>
            private bool TryParseHeader(string outputToken, out HeaderData header)
            {
                header = new HeaderData();
                var transducerToken = outputToken.Substring(0, 2);
                if (outputToken.EndsWith(XmlTokens.Binaural))
                {
                    return false;
                }

                if (!XmlTokens.ConductionTypeTokens.TryGetValue(transducerToken, out var transducer))
                {
                    throw new ArgumentException("Conduction type could not be determined: " + outputToken);
                }

                Ear ear;
                string expectedTokenFormat;
                if (outputToken.EndsWith(XmlTokens.Left))
                {
                    ear = Ear.Left;
                    expectedTokenFormat = XmlTokens.Left;
                }
                else if (outputToken.EndsWith(XmlTokens.Right))
                {
                    ear = Ear.Right;
                    expectedTokenFormat = XmlTokens.Right;
                }
                else
                {
                    throw new ArgumentException("Ear could not be determined: " + outputToken);
                }

                if (!outputToken.Equals(transducerToken + expectedTokenFormat))
                {
                    throw new ArgumentException("Token was of unsupported format: " + outputToken);
                }

                header = new HeaderData { Ear = ear, TransducerType = transducer };
                return true;
            }

            /// <summary>
            /// Intensities are tenths of a dB, cut by integer division (355 gives 35). A point
            /// whose first intensity gives -100 or less is skipped. A second intensity of -100 or
            /// less makes an unmasked row; otherwise it becomes the masking level, for example 400
            /// and 600 give level 40 masked at 60.
            /// </summary>
            private IEnumerable<RowData> getAudiogramFromPointsElement(XElement points)
            {
                foreach (var point in points.Descendants(XmlTokens.TonePoint))
                {
                    // levels is lazy, so each First or Last call parses again; First reads only
                    // Intensity1, while Last also parses Intensity2 and throws if it is bad.
                    var levels = Enumerable.Range(0, 2)
                        .Select(
                            index =>
                            {
                                var isSuccess = short.TryParse(
                                    point.Element(XmlTokens.GetPointIntensity(index + 1)).Value,
                                    out var intensity);
                                if (!isSuccess)
                                {
                                    throw new InvalidDataException("Cannot Parse Intensity Values");
                                }

                                return intensity / 10;
                            });

                    if (levels.First() > -100)
                    {
                        var responseType = AudiogramResponse.Unknown;
                        // TryParsePointStatus throws on an unknown status, so its return value is
                        // not needed here.
                        TryParsePointStatus(point.Element(XmlTokens.PointStatus), out responseType);
                        var row = new RowData
                        {
                            Frequency = int.Parse(point.Element(XmlTokens.Frequency).Value),
                            Level = levels.First(),
                            MaskingLevel = levels.Last() <= -100 ? (int?)null : levels.Last(),
                            Response = responseType,
                            IsMasked = levels.Last() > -100
                        };

                        yield return row;
                    }


                }
            }

            /// <summary>
            /// "NoResponse" becomes a no-response and "NoStatus" a response; any other status
            /// throws.
            /// </summary>
            private bool TryParsePointStatus(XElement status, out AudiogramResponse response)
            {
                if (status.Value == XmlTokens.NoResponse)
                {
                    response = AudiogramResponse.NoResponse;
                }
                else if (status.Value == XmlTokens.NoStatus)
                {
                    response = AudiogramResponse.Response;
                }
                else
                {
                    throw new InvalidDataException("Point Status is not Determined");
                }

                return true;
            }

            /// <summary>
            /// Loads the whole document and validates it before reading metadata, because the later
            /// reads use Single and Last without their own checks.
            /// </summary>
            internal override FileAudiogramDataset GetCompleteAudiogramDataSet(StreamReader reader)
            {
                var xDoc = XDocument.Load(reader);
                ThrowIfInvalid(xDoc);


                var fileMetaData = GetMetadataInfo(xDoc);


                // Earlier Action elements are ignored; ThrowIfInvalid checks the same last Action.
                var lastAction = xDoc.Descendants(XmlTokens.ActionToken).Last();

                var allData = new List<Tuple<HeaderData, RowData>>();

                var toneAudiograms = lastAction.Descendants(XmlTokens.AudiogramToken);

                foreach (var toneAudiogram in toneAudiograms)
                {
                    var measurementConditions =
                        toneAudiogram.Descendants(XmlTokens.MeasurementConditionsToken).Single();

                    // Binaural outputs make TryParseHeader return false, so that tone audiogram is
                    // skipped rather than rejected.
                    if (!TryParseHeader(measurementConditions.Descendants(XmlTokens.GetSignalOutput(1)).Single().Value, out var header))
                    {
                        continue;
                    }

                    var pointsElement = toneAudiogram.Descendants(XmlTokens.Points).Single();

                    var audiogramPoints = getAudiogramFromPointsElement(pointsElement);
                    allData.AddRange(
                        audiogramPoints.Select(
                            arg => new Tuple<HeaderData, RowData>(header, arg)));
                }

                var allABResults = new List<Tuple<ABHeaderTestData, TestResult>>();


                foreach (var speechAudiogram in lastAction.Descendants(XmlTokens.SpeechSRTToken))
                {
                    var measurementConditions =
                        speechAudiogram.Descendants(XmlTokens.MeasurementConditionsToken).Single();
                    // Speech audiograms with a binaural output are skipped in the same way.
                    if (!TryParseABHeader(measurementConditions, out var testHeader))
                    {
                        continue;
                    }

                    var pointsElement = speechAudiogram.Descendants(XmlTokens.Points).Single();

                    var speechResults = getSRTResults(pointsElement);
                    allABResults.AddRange(speechResults
                        .Select(arg => new Tuple<ABHeaderTestData, TestResult>(testHeader, arg)));
                }

                var audiograms = NormalizeAudiogramsData(allData);

                var abRecords = NormalizeABTestRecords(allABResults);

                return new FileAudiogramDataset(audiograms, abRecords, fileMetaData);
            }
        }
    }
}
