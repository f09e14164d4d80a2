/*
 * Supports picking project files for processing. ProjectFileFilter tests a file name against a
 * single include or exclude rule, and RevitFile describes a candidate file and compares product
 * build strings. A filter's type text is parsed into FilterTypeEnum when setup first runs from the
 * constructor, and any regex is compiled then and reused on each Test call. CompareBuilds reduces
 * each build string to a year and a detail string through getBuildNumberFromString, then decides
 * by detail equality, a fixed table of equivalent builds, the year, and finally an eight-digit
 * stamp.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;

namespace Telsavia.Tasks
{
    /// <summary>
    /// Include only records whether a match means keep or drop; Test itself just reports whether
    /// the name matches.
    /// </summary>
    public class ProjectFileFilter
    {
        public enum FilterTypeEnum
        {
            Unknown,
            StartsWith,
            EndsWith,
            Contains,
            Regex,
            Equals
        }



        private bool _Include = true;
        public bool Include
        {
            get { return _Include; }
        }

        private string _FilterType;
        public string FilterType
        {
            get { return _FilterType; }
        }

        private string _Text;
        public string Text
        {
            get { return _Text; }
        }

        private Regex _regex = null;
        public ProjectFileFilter(bool include, string filterType, string text)
        {
            _Include = include;
            _FilterType = filterType;
            // For every type except Regex, backslashes become forward slashes, so a filter written
            // with \ matches /-separated names; Test does not convert its input.
            if (filterType != null && filterType.ToUpper() != "REGEX")
                _Text = text.Replace('\\', '/');
            else
                _Text = text;
            // Parsing here makes a bad filter type or regex fail at construction; a null or
            // unknown type makes Enum.Parse throw.
            setup();
        }

        private FilterTypeEnum _fType = FilterTypeEnum.Unknown;

        public override string ToString()
        {
            return (_Include ? "Include" : "Exclude") + " " + _FilterType + " " + _Text;
        }

        public bool Test(string text)
        {
            // After the first successful parse this returns at once, unless the type text was
            // Unknown.
            setup();

            if (text == null)
                text = string.Empty;
            switch (_fType)
            {
                // Special case: a filter such as /A.RVT (6 characters) against a.rvt (5) starts
                // with a slash the name lacks and is exactly one character longer, so it matches
                // only when the names are equal ignoring case; every other Contains filter is a
                // case-insensitive substring test.
                case FilterTypeEnum.Contains:
                    //Fix for SWP-274 -- if we're facing a project page with a non . character after the .RVT extension, we need this specially-wrapped Contains
                    if (_Text.StartsWith("/")
                        && _Text.ToUpper().EndsWith(".RVT")
                        && !text.StartsWith("/")
                        && _Text.Length == text.Length + 1)
                    {
                        return text.ToUpper() == _Text.TrimStart(new char[] { '/' }).ToUpper();
                    }
                    else
                    {
                        return text.ToUpper().Contains(_Text.ToUpper());
                    }
                case FilterTypeEnum.EndsWith:
                    // Case-insensitive, with no slash trimming on either side.
                    return (text.ToUpper().EndsWith(_Text.ToUpper()));
                // Leading slashes are stripped from both sides before comparing, so the filter
                // /Folder matches Folder/x.
                case FilterTypeEnum.StartsWith:
                    //Strip off leading slashes within the text, because documents with leading slashes in the name broke
                    return (text.TrimStart('/').ToUpper().StartsWith(_Text.TrimStart('/').ToUpper()));

                case FilterTypeEnum.Regex:
                    _log.Debug("Evaluating FileFilter Regex: " + _Text + " against: " + text);
                    // The name is tried as given, then with // in front, then with exactly one
                    // leading slash; for example the pattern ^/Docs against Docs/a fails, fails
                    // again as //Docs/a, then matches /Docs/a.
                    if (!_regex.IsMatch(text))
                    {
                        if (_regex.IsMatch("//" + text))
                            return true;
                        else if (_regex.IsMatch("/" + text.TrimStart('/')))
                            return true;
                        else
                            return false;
                    }
                    else
                        return true;

                case FilterTypeEnum.Equals:
                    // Exact case-insensitive comparison after removing leading slashes on both
                    // sides, so /a.rvt equals A.RVT.
                    return (string.Compare(text.TrimStart('/'), _Text.TrimStart('/'), true) == 0);

                // Also reached when the type text itself is Unknown, because setup leaves _fType
                // at that value.
                default:
                    throw new ApplicationException("Unrecognized Filter Type: " + _fType.ToString());
            }
        }

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Does its work only while _fType is still Unknown; parsing ignores case, so contains and
        /// CONTAINS both work.
        /// </summary>
        private void setup()
        {
            if (_fType == FilterTypeEnum.Unknown)
            {
                _fType = (FilterTypeEnum)Enum.Parse(typeof(FilterTypeEnum), _FilterType, true);
                if (_fType == FilterTypeEnum.Regex)
                {
                    try
                    {
                        // A regex filter needs non-empty text; the compiled pattern ignores case,
                        // and any error is logged with the pattern and then rethrown.
                        if (string.IsNullOrEmpty(_Text))
                            throw new ApplicationException("Why is Regex value null/empty for this FileFilter?");
                        _regex = new Regex(_Text, RegexOptions.IgnoreCase);
                    }
                    catch
                    {
                        _log.Error("Error in Project FileFilter Regex: " + _Text);
                        throw;
                    }
                }
            }
        }
    }



    /// <summary>
    /// A structure shared by Revit FamilyTimer that specifies both a FullPath, but also
    /// more relative information about where the file is located (via Project and RelativePath)
    /// </summary>
    public class RevitFile
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string _relativePath = string.Empty;


        /// <summary>
        /// New files are included by default.
        /// </summary>
        public RevitFile()
        {
            Include = true;
        }

        public string FullPath { get; set; }
        public string Project { get; set; }

        /// <summary>
        /// Path relative to the root of the project... used for timing when targets are based on output folders
        /// </summary>
        public string RelativePath
        {
            get { return _relativePath; }
            // Stored without leading slashes or backslashes, so \proj\a.rvt becomes proj\a.rvt;
            // null or empty is kept as given.
            set { setRelative(value); }
        }

        public bool Include { get; set; }

        /// <summary>
        /// Model file size in bytes
        /// </summary>
        public long ModelFileSize { get; set; }
        /// <summary>
        /// Support Folder Size
        /// </summary>
        public long SupportFileSize { get; set; }

        public override string ToString()
        {
            return RelativePath;
        }

        public enum BuildComparisonEnum
        {
            Unknown = 0,
            Older,
            Equal,
            Later
        }

        /// <summary>
        /// Pairs of complete build strings that CompareBuilds treats as Equal; matching is exact
        /// and case-sensitive on the whole string, and a pair is recognized in either argument
        /// order.
        /// </summary>
        static Dictionary<string, string> _EquivalentBuilds = new Dictionary<string, string>
        {
            //Revit2015 Zombie Builds due to Metal Mesh
            {"Autodesk Revit 2015 (Build: 20140903_1530(x64))", "Autodesk Revit 2015 (Build: 20140905_0730(x64))"},
            {"Autodesk Revit 2015 (Build: 20150127_1515(x64))", "Autodesk Revit 2015 (Build: 20150127_0715(x64))"},
            {"Autodesk Revit 2015 (Build: 20141119_1515(x64))", "Autodesk Revit 2015 (Build: 20141119_0715(x64))"},
            {"Autodesk Revit 2015 (Build: 20150303_1515(x64))", "Autodesk Revit 2015 (Build: 20150303_0715(x64))"},
            {"Autodesk Revit 2015 (Build: 20150512_1015(x64))", "Autodesk Revit 2015 (Build: 20150511_0715(x64))"},
            {"Autodesk Revit 2015 (Build: 20150702_1515(x64))", "Autodesk Revit 2015 (Build: 20150704_0715(x64))"},
            {"Autodesk Revit 2015 (Build: 20151007_1515(x64))", "Autodesk Revit 2015 (Build: 20151008_0715(x64))"},
        };

        /// <summary>
        /// Returns the four-digit year found in a build string and sets buildNumber to a detail
        /// string, or returns a negative code when no year parses; three forms are tried in order.
        /// </summary>
        public static int getBuildNumberFromString(string build1, ref string buildNumber)
        {
            //e.g. "Autodesk Revit 2012 (Build: 20120222_1515)"
            Regex rx = new Regex(@".*Autodesk Revit.+(20[0-9][0-9]).+\(Build:(.+)\)", RegexOptions.IgnoreCase);
            Match m1 = rx.Match(build1);
            Regex rx2 = new Regex(@"^20[0-9][0-9]$", RegexOptions.IgnoreCase);
            Match m3 = rx2.Match(build1);
            Regex rx3 = new Regex(@"^(20[0-9][0-9]).+", RegexOptions.IgnoreCase);
            Match m4 = rx3.Match(build1);
            int buildNumberInt = -1;
            buildNumber = "";
            // Full form: group 1 is the year, and group 2 keeps everything after Build: up to the
            // last closing parenthesis, including the leading space.
            if (m1.Success)
            {
                if (!int.TryParse(m1.Groups[1].Value, out buildNumberInt))
                {
                    log.Error("Error trying to parse build number1: " + build1 + " match value: " + m1.Groups[1].Value);
                    return -2;
                }
                else
                    buildNumber = m1.Groups[2].Value;
            }
            else
            {
                // A bare year such as 2019 returns 2019 and leaves buildNumber empty, so
                // CompareBuilds cannot decide on detail equality for it.
                if (m3.Success)
                {
                    if (!int.TryParse(m3.Groups[0].Value, out buildNumberInt))
                    {
                        log.Error("Error trying to parse build number2: " + build1 + " match value: " + m3.Groups[0].Value);
                        return -3;
                    }
                }
                else
                {
                    // The last form needs text that starts with a year, so 2019 R2 gives 2019 with
                    // the whole text as its detail; text that does not match, such as abc, leaves
                    // group 1 empty, fails to parse, and returns -4.
                    if (!int.TryParse(m4.Groups[1].Value, out buildNumberInt))
                    {
                        log.Error("Error trying to parse build number3: " + build1 + " match value: " + m4.Groups[1].Value);
                        return -4;
                    }
                    else
                    {
                        buildNumber = m4.Groups[0].Value;
                    }
                }
            }

            return buildNumberInt;
        }

        public static BuildComparisonEnum CompareBuilds(string build1, string build2)
        {
            // Both strings are required; a null fails before any parsing.
            if (build1 == null)
                throw new ArgumentNullException("build1");
            if (build2 == null)
                throw new ArgumentNullException("build2");

            string buildNumberString1 = "";
            string buildNumberString2 = "";

            int buildNumber1 = getBuildNumberFromString(build1, ref buildNumberString1);
            int buildNumber2 = getBuildNumberFromString(build2, ref buildNumberString2);


            //Some builds are zombie equivalents between versions,
            //because they didn't have models built with the proper Metal Mesh Content

            #region Zombie Equivalence Tests
            bool isEquivalent = false;
            //first test parsed numbers
            if (!string.IsNullOrEmpty(buildNumberString1)
                && !string.IsNullOrEmpty(buildNumberString2))
            {
                // Equal detail strings give Equal at once, before the years are compared.
                isEquivalent = buildNumberString1 == buildNumberString2;
                if (isEquivalent)
                    return BuildComparisonEnum.Equal;
            }
            //then test zombies
            if (!isEquivalent)
            {
                // The table is checked with build1 as the key first; build2 is used as the key
                // only when build1 is not a key.
                if (_EquivalentBuilds.ContainsKey(build1))
                {
                    isEquivalent = (_EquivalentBuilds[build1] == build2);
                    if (isEquivalent)
                        return BuildComparisonEnum.Equal;
                }
                else if (_EquivalentBuilds.ContainsKey(build2))
                {
                    isEquivalent = (_EquivalentBuilds[build2] == build1);
                    if (isEquivalent)
                        return BuildComparisonEnum.Equal;
                }
            }


            #endregion

            //key off of the major build number difference.
            if (buildNumber1 != buildNumber2)
            {
                // Different years decide directly; for example years 2015 and 2016 give Older.
                if (buildNumber1 < buildNumber2)
                    return BuildComparisonEnum.Older;
                else if (buildNumber1 > buildNumber2)
                    return BuildComparisonEnum.Later;
            }

            //key off of the specifics date difference (as given by the numeric portion)!
            Regex rx = new Regex(@".*([0-9]{8})_([0-9]{4})\((.+)\)");
            // With the same year, the eight digits that come before an underscore, four digits and
            // a parenthesized suffix are compared as integers, and the four-digit part is ignored,
            // so stamps 12345678 and 12345679 give Older. If either string lacks that shape, the
            // result is Equal because the years already match.
            Match m1 = rx.Match(build1);
            Match m2 = rx.Match(build2);
            if (m1.Success && m2.Success)
            {
                int date1, date2;
                date1 = int.Parse(m1.Groups[1].Value);
                date2 = int.Parse(m2.Groups[1].Value);

                if (date1 < date2)
                    return BuildComparisonEnum.Older;
                else if (date1 == date2)
                    return BuildComparisonEnum.Equal;
                else if (date1 > date2)
                    return BuildComparisonEnum.Later;
                else
                    return BuildComparisonEnum.Unknown;
            }
            else
            {
                //well, if we got this far, go old school
                //if the primary build numbers equal .. ok
                if (buildNumber1 == buildNumber2)
                    return BuildComparisonEnum.Equal;
                else
                    return BuildComparisonEnum.Unknown;
            }
        }

        private void setRelative(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                _relativePath = val;
                return;
            }
            _relativePath = val.TrimStart(new char[] { '\\', '/' });
        }
    }


}
