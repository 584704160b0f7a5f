using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;
using NodaTime;
using Syncfusion.Licensing;
using Microsoft.Win32;


namespace QuaneVo.Api.Common
{
    /// <summary>
    /// Class for ReportDll Utilities
    /// </summary>
    public static class Utilities
    {
         private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
        /// <summary>
        /// Stored paths always use this separator. CombinePath also falls back to it when neither
        /// path contains a separator.
        /// </summary>
        private const char SavedDirectorySeparatorChar = '\\';

        private static Random random = new Random();
        private static Object randomLock = new Object();
        private static string applicationDir = null;
        private static MethodInfo largeObjectHeapCompactionModeCache = null;
        private static bool largeObjectHeapCompactionModeScanned = false;
        private static DateTime lastCompaction = DateTime.MinValue;
        /// <summary>
        /// A null interval disables large-object-heap compaction in CollectGarbage.
        /// </summary>
        private static TimeSpan? minCompactionInterval = new TimeSpan(0, 3, 0);  // 3 minutes default
        private static bool minCompactionSet = false;
        private static PrivateFontCollection LocalFontCollection = new PrivateFontCollection();                             // <-- leave out of threadsafe space
        private static string DefaultFontName = "Roboto";
        /// <summary>
        /// Names recorded here resolve straight to the default font without searching again.
        /// </summary>
        private static HashSet<string> UnavailableFonts = new HashSet<string>();
        private static ConcurrentDictionary<string, FontFamily> AvailableFonts = new ConcurrentDictionary<string, FontFamily>();
        /// <summary>
        /// Matches only bare tags such as "&lt;b&gt;" or "&lt;/U&gt;". A tag with attributes is
        /// left in place.
        /// </summary>
        private static Regex formatTags = new Regex(@"</?[biuBIU]>", RegexOptions.Compiled);
        private static InputSanitizationMethod? currentSanitizationMethod = null;
        private static Regex ImageRegex = new Regex("<img .*\\bsrc=['\"].*?WrImageResource\\.axd.+?f=(?<value>.+?)['\"&]", RegexOptions.IgnoreCase | RegexOptions.Compiled);


        /// <summary>
        /// Gets the minumum interval between compacations
        /// </summary>
        public static TimeSpan? MinCompactionInterval
        {
            get
            {
                if (minCompactionSet)
                {
                    return minCompactionInterval;
                }

                // The configuration is read only once. Later changes to the setting are not seen.
                minCompactionSet = true;

                if (SystemConfiguration.MinCompactionInterval.HasValue)
                {

                    var configVal = SystemConfiguration.MinCompactionInterval.Value;
                    // The config value is in whole minutes: 10 gives 10 minutes, 0 compacts on
                    // every call, and any negative value disables compaction. When no value is
                    // configured, the 3-minute default stays.
                    if (configVal < 0)
                    {
                        minCompactionInterval = null;
                    }
                    else
                    {
                        minCompactionInterval = new TimeSpan(0, configVal, 0);
                    }
                }

                return minCompactionInterval;
            }
        }

        /// <summary>
        /// Creates a new guid.
        /// </summary>
        /// <returns>Returns the Guid as a string</returns>
        public static string GetGuid()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Drop in replacement for Guid.NewGuid()
        /// Included mainly for consistency
        /// </summary>
        /// <returns>Returns a new RFC 4122 compliant guid value</returns>
        public static Guid NewGuid()
        {
            return Guid.NewGuid();
        }

        /// <summary>
        /// Generates a random integer
        /// </summary>
        /// <returns>Returns an integer</returns>
        public static int GetGuidInt()
        {
            // System.Random is not safe for concurrent use, so every call is serialized. Results
            // range from 0 to Int32.MaxValue - 1.
            lock (randomLock)
            {
                return random.Next();
            }
        }

        /// <summary>
        /// Creates a new cryptographically secure Guid
        /// </summary>
        /// <returns>Returns a cryptographically secure guid value</returns>
        public static Guid NewSecureGuid()
        {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                Byte[] buffer = new Byte[16];
                rng.GetBytes(buffer);
                // All 16 bytes come from the generator and are used as-is, so the version and
                // variant fields are random too.
                return new Guid(buffer);
            }
        }

        /// <summary>
        /// Creates a temporary file name
        /// </summary>
        /// <param name="path">The path of the file to be created.</param>
        /// <param name="tag">A tag in the form of PDF, XLS, HTML for the temporary file name.</param>
        /// <param name="ext">Optional extension.  Will be appended to the temporary file name if specified.</param>
        /// <returns>Returns the tempFn as a string.</returns>
        public static string GetTempFn(string path, string tag, string ext)
        {
            // A null path counts as empty. Path is prepended as-is, so it must end with a
            // separator. For example, ("C:\\tmp\\", "PDF", "pdf") gives "C:\\tmp\\PDF_<guid>.pdf".
            // ext must not be null.
            return (path == null ? "" : path) + tag + "_" + GetGuid() + (ext.StartsWith(".") ? "" : ".") + ext;
        }

        /// <summary>
        /// Initialize a column name.
        /// </summary>
        /// <param name="dt">DataTable object</param>
        /// <param name="colName">Column name</param>
        public static void VerifyColumnName(this DataTable dt, string colName)
        {
            // An existing column is left as it is, whatever its type. A new column is added with
            // the default string type.
            if (!(dt.Columns.Contains(colName)))
                dt.Columns.Add(colName);
        }

        /// <summary>
        /// Converts pixels to an integer.
        /// </summary>
        /// <param name="pixels">Pixels to be converted.</param>
        /// <returns>Returns the converted integer.</returns>
        public static int PixelsToInt(string pixels)
        {
            // Input must contain "px": "12px" gives 12. Without it, IndexOf returns -1 and
            // Substring throws.
            pixels = pixels.Substring(0, pixels.IndexOf("px"));
            return int.Parse(pixels);
        }

        /// <summary>
        /// Converts pixels to points.
        /// </summary>
        /// <param name="pixels">Pixels to be converted.</param>
        /// <returns>Returns the converted points.</returns>
        public static float PixelsToPoints(int pixels)
        {
            // This assumes 96 pixels and 72 points per inch: 96 px is 72 pt, and 10 px is 7.5 pt.
            return (pixels * 72F) / 96F;
        }

        /// <summary>
        /// Converts points to pixels.
        /// </summary>
        /// <param name="points">Points to be converted.</param>
        /// <returns>Returns the converted pixels.</returns>
        public static int PointsToPixels(float points)
        {
            // The result is truncated, not rounded: 10 pt is 13.33 px, which becomes 13.
            return (int)((points * 96F) / 72F);
        }

        /// <summary>
        /// Converts inches to points.
        /// </summary>
        /// <param name="inches">Inches to be converted.</param>
        /// <returns>Returns the converted points.</returns>
        public static float InchesToPoints(double inches)
        {
            return ((float)inches) * 72F;
        }

        /// <summary>
        /// Converts inches to pixels.
        /// </summary>
        /// <param name="inches">Inched to be converted.</param>
        /// <returns>Returns the converted pixels.</returns>
        public static int InchesToPixels(float inches)
        {
            // At 96 px per inch, 1.5 in gives 144 px, with any fraction truncated.
            return (int)(inches * 96F);
        }

        /// <summary>
        /// Converts pixels to twips.
        /// </summary>
        /// <param name="pixels">Pixles to be converted.</param>
        /// <returns>Returns the converted twips.</returns>
        public static int PixelsToTwips(int pixels)
        {
            float points = PixelsToPoints(pixels);
            // There are 20 twips per point: 96 px -> 72 pt -> 1440 twips.
            return (int)(points * 20F);
        }

        /// <summary>
        /// (based on fullName) before the period
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public static string GetEntityName(string fullName)
        {
            // The split is at the first dot: "Orders.Customer.Name" gives "Orders". A name without
            // a dot is returned whole.
            int iPos = fullName.IndexOf('.');
            if (iPos != -1)
            {
                return fullName.Substring(0, iPos);
            }
            else
            {
                return fullName;
            }
        }

        /// <summary>
        /// Return a string (based on fullName) after the period
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public static string GetColumnName(string fullName)
        {
            // The split is at the first dot: "Orders.Customer.Name" gives "Customer.Name".
            int iPos = fullName.IndexOf('.');
            if (iPos != -1)
            {
                return fullName.Substring(iPos + 1);
            }
            else
            {
                return fullName;
            }
        }

        /// <summary>
        /// Add parent table to nested DataTable if not in collection and then add parent id column
        /// </summary>
        /// <param name="childDt">child DataTable object</param>
        /// <param name="parentTableName">Parent Table Name</param>
        public static void AddNestedParentTable(DataTable childDt, string parentTableName)
        {
            DataSet parentDs = childDt.DataSet;
            DataTable parentDt = parentDs.Tables.Contains(parentTableName) ? parentDs.Tables[parentTableName]
                                                                           : parentDs.Tables.Add(parentTableName);

            // Add Parent id columns          
            string parentIdStr = parentDt.TableName + "_Id";

            // Adding the same parent id column twice throws DuplicateNameException, so call this
            // only once per child table and parent name. The child table must belong to a DataSet.
            System.Data.DataColumn childParentIdCol = childDt.Columns.Add(parentIdStr, typeof(int)); //int default value 0
            System.Data.DataColumn parentIdCol = parentDt.Columns.Add(parentIdStr, typeof(int));

            // Rows.Add(0) fills the first column, which for a freshly added parent table is the
            // new id column. This single parent row must exist before the relation is added, or
            // the foreign-key constraint created with the relation rejects the child rows.
            parentDt.Rows.Add(0);
            foreach (DataRow row in childDt.Rows)
            {
                // Pointing every child row at parent id 0 puts all of them under the one parent
                // row once the relation is nested.
                row[parentIdStr] = 0;
            }

            DataRelation rel = new DataRelation(
                        parentDt.TableName + "_" + childDt.TableName,
                        parentIdCol, childParentIdCol);
            // With Nested set, the child rows are written inside the parent element in the
            // DataSet's XML form.
            rel.Nested = true;
            parentDs.Relations.Add(rel);
        }

        /// <summary>
        /// Convert a String to a Base64 string
        /// </summary>
        /// <param name="value"> String to convert</param>
        /// <param name="minBytes">Minimum characters size of string</param>
        /// <returns>String in base64 format</returns>
        public static string ConvertToBase64String(string value, int minBytes)
        {
            // Padding uses '\0' characters, each one UTF-8 byte. So "abc" with minBytes 8 encodes
            // 8 bytes, which is 12 base64 characters. Multi-byte characters make the byte count
            // exceed minBytes.
            if (value.Length < minBytes)
                value = value.PadRight(minBytes, '\0');

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Gets the current input sanitization method
        /// </summary>
        private static InputSanitizationMethod CurrentSanitizationMethod
        {
            get
            {
                if (!currentSanitizationMethod.HasValue)
                {
                    var tryParse = InputSanitizationMethod.Safe;
                    if (Enum.TryParse(ConfigurationManager.AppSettings["inputSanitizationMethod"], true, out tryParse))
                    {
                        currentSanitizationMethod = tryParse;
                    }
                    else
                    {
                        currentSanitizationMethod = InputSanitizationMethod.Safe;
                    }
                    
                }
                return currentSanitizationMethod.Value;
            }
        }
        
        private static MethodInfo largeObjectHeapCompactionMode
        {
            get
            {
                if (largeObjectHeapCompactionModeScanned)
                {
                    return largeObjectHeapCompactionModeCache;
                }

                // The flag is set before the lookup, so the reflection scan runs only once. After
                // a failed scan, later calls return null.
                largeObjectHeapCompactionModeScanned = true;
                // A runtime without this property leaves the cache null, and CollectGarbage then
                // skips large-object-heap compaction.
                PropertyInfo pi = typeof(GCSettings).GetProperty("LargeObjectHeapCompactionMode");
                if (pi == null)
                {
                    return largeObjectHeapCompactionModeCache;
                }
                foreach (MethodInfo method in pi.GetAccessors(true))
                {
                    // The setter is the accessor returning void, while the getter returns the mode
                    // enum.
                    if (method.ReturnType == typeof(void))
                    {
                        largeObjectHeapCompactionModeCache = method;
                        return method;
                    }
                }

                throw new Exception("LargeObjectHeapCompactionMode setter not found!");
            }
        }

        /// <summary>
        /// A collection method
        /// </summary>
        public static void CollectGarbage()
        {
            var min = Utilities.MinCompactionInterval;
            // The large object heap is compacted at most once per MinCompactionInterval. A null
            // interval disables compaction. The first call always qualifies because lastCompaction
            // starts at DateTime.MinValue.
            if (min.HasValue && DateTime.Now - lastCompaction >= min)
            {
                // The timestamp is taken before the setter runs, so a failed invoke still waits a
                // full interval before the next attempt.
                lastCompaction = DateTime.Now;
                MethodInfo lohCompactionMode = largeObjectHeapCompactionMode;
                if (lohCompactionMode != null && lohCompactionMode.ReturnType == typeof(void))
                {
                    // 2 = GCLargeObjectHeapCompactionMode.CompactOnce
                    lohCompactionMode.Invoke(new object(), new object[] { 2 });
                }
            }
            // This runs on every call. The CompactOnce mode set above takes effect during this
            // blocking collection.
            GC.Collect();
        }

        /// <summary>
        /// A thread safe cache containing the colors that have already been parsed.
        /// </summary>
        private static ConcurrentDictionary<string, Color> nameColorCache = new ConcurrentDictionary<string, Color>();

        /// <summary>
        /// Returns a Color struct from a string.  Results are cached.
        /// </summary>
        /// <param name="name">Name of the color, i.e. #FFCCDD or DodgerBlue</param>
        /// <param name="setDefaultUponError">Returns the color transparent if set to true.</param> 
        /// <returns></returns>
        public static Color GetColorFromName(string name, bool setDefaultUponError = true)
        {
            Color result;
            if (nameColorCache.TryGetValue(name, out result))
            {
                return result;
            }

            try
            {
                // The cache key is the exact string, so "red" and "Red" are parsed and stored
                // separately. A null name throws ArgumentNullException from the dictionary.
                nameColorCache.TryAdd(name, ColorTranslator.FromHtml(name));
            }
            catch (Exception e)
            {
                // Only the defaulting path caches Transparent. Once cached, even a later call with
                // setDefaultUponError false returns Transparent instead of throwing.
                if (setDefaultUponError)
                {
                    nameColorCache.TryAdd(name, Color.Transparent);
                }
                else
                {
                    throw e;
                }
            }
            // If two threads race, TryAdd keeps the first value and both callers read that stored
            // entry.
            return nameColorCache[name];
        }

        private static ConcurrentDictionary<string, string> colorNameCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Returns a string from a Color struct.  Results are cached.
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static string GetNameFromColor(Color color)
        {
            string result;
            // The key is Color.Name, which for colors built from ARGB values is a hex string such
            // as "ffff0000". Color.Red and FromArgb(255, 0, 0) are therefore cached separately.
            if (colorNameCache.TryGetValue(color.Name, out result))
            {
                return result;
            }

            try
            {
                // A named color comes back as its name (e.g. "Red"), and any other color as
                // "#RRGGBB". Alpha is dropped.
                result = ColorTranslator.ToHtml(color);
                colorNameCache.TryAdd(color.Name, result);
                return result;
            }
            catch
            {
                colorNameCache.TryAdd(color.Name, "Transparent");                
                return "Transparent";
            }
        }

        /// <summary>
        /// Converts a CSS color string to hex value including # i.e. #112233
        /// </summary>
        /// <param name="color">CSS color string</param>
        /// <returns>Hex string</returns>
        public static string CSSColorStringToHex(string color)
        {
            // Three or six bare hex digits get a "#", so "fff" becomes "#fff", which parses as
            // #FFFFFF.
            if (Regex.IsMatch(color, "^([0-9a-f]{3}){1,2}$", RegexOptions.IgnoreCase))
            {
                color = "#" + color;
            }
            Color col = GetColorFromName(color, true);
            // Unparsable input falls back to Transparent, whose RGB is white, so it comes out as
            // "#FFFFFF". Alpha never appears.
            return string.Format("#{0}{1}{2}", col.R.ToString("X2"), col.G.ToString("X2"), col.B.ToString("X2"));
        }

        /// <summary>
        /// Converts a CSS color string to Color value including # i.e. #112233
        /// </summary>
        /// <param name="color">CSS color string</param>
        /// <returns>Color</returns>
        public static Color CSSColorStringToColor(string color)
        {
            if (Regex.IsMatch(color, "^([0-9a-f]{3}){1,2}$", RegexOptions.IgnoreCase))
            {
                color = "#" + color;
            }
            return GetColorFromName(color, true);
        }

        /// <summary>
        /// Gets the Hex value of the RGB color
        /// </summary>
        /// <param name="R">Red component</param>
        /// <param name="G">Green component</param>
        /// <param name="B">Blue component</param>
        /// <returns>Hex value</returns>
        public static string RGBtoHexColor(string R, string G, string B)
        {
            // The result is an HTML string, not only hex for named colors: "255", "0", "0" gives
            // "#FF0000". Non-numeric input or values above 255 throw.
            return GetNameFromColor(Color.FromArgb(Int32.Parse(R), Int32.Parse(G), Int32.Parse(B)));
        }

        /// <summary>
        /// Method to replace characters
        /// </summary>
        /// <param name="str">Original string</param>
        /// <param name="fromChars">Characters to replace</param>
        /// <param name="toChar">Replacement character</param>
        /// <returns>Returns the Replaced string</returns>
        public static string ReplaceCharacters(string str, string fromChars, string toChar)
        {
            // The characters are replaced one after another, so replacement text is itself subject
            // to later replacements in fromChars.
            for (int i = 0; i < fromChars.Length; i++)
                str = str.Replace(fromChars.Substring(i, 1), toChar);

            return str;
        }

        /// <summary>
        /// Converts a zero based index number to excel-like alphabetic indexing
        /// </summary>
        /// <param name="index">The index to convert</param>
        /// <returns>A string representing the index</returns>
        public static string IndexToLetter(int index)
        {
            // This uses the same mapping as GetExcelLabel: 0 -> "A", 26 -> "AA", 701 -> "ZZ", 702
            // -> "AAA". A negative index returns an empty string.
            int dividend = index + 1;
            string result = String.Empty;
            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                result = Convert.ToChar(65 + modulo).ToString() + result;
                dividend = (dividend - modulo) / 26;
            }
            return result;
        }

        /// <summary>
        /// Converts excel-styled alphabetic letters into an index starting at zero and progressivly setting A = 0; AA = 26; AAA = 702; etc.
        /// </summary>
        /// <param name="letters">Letters to convert into the index</param>
        /// <returns>An integer index representing the letters.</returns>
        public static int LettersToIndex(string letters)
        {
            var result = 0;
            letters = letters.ToUpper();
            for (int i = 0; i < letters.Length; i++)
            {
                var code = (int)letters[i] - 65;
                // Each letter is a digit from 1 to 26, so "AA" = 1*26 + 1 = 27, which becomes 26
                // after the shift below. Input must contain letters only, and an empty string
                // gives -1.
                result += (code + 1) * (int)System.Math.Pow(26, letters.Length - i - 1);
            }

            // Zero-indexing
            result = result - 1;
            return result;
        }

        /// <summary>
        /// Parses an A1-style cell reference eg. 'AA5' into two index values eg. 26 and 5
        /// </summary>
        /// <param name="cellReference"></param>
        /// <returns>Index values for a given cellReference.</returns>
        public static (int,int) ParseCellReference(string cellReference)
        {
            var match = CellReferenceCollectionBuilder.ReferenceRegex.Match(cellReference);
            if (!match.Success)
            {
                throw new ArgumentException("Input must be in the form of a cell reference eg. [A5]");
            }

            // The tuple is (row, col), both zero-based, so "AA5" gives (4, 26). Group 2 holds the
            // row digits and group 1 the letters.
            var row = Int32.Parse(match.Groups[2].Value) - 1;
            var col = LettersToIndex(match.Groups[1].Value);

            return (row, col);
        }

        /// <summary>
        /// Parses a Cell for A1-style cell references and returns them as index values
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="cell"></param>
        /// <returns></returns>
        public static List<(int, int)> GetCellRefs(PageInfo pageInfo, Cell cell)
        {
            var result = new List<(int, int)>();
            var text = cell.ExecuteText;

            CellVariableCollection cellVars = new CellVariableCollection(pageInfo);
            var variableBuilder = new CellReferenceCollectionBuilder(pageInfo);
            variableBuilder.AddVariablesFromText(text, cell);
            variableBuilder.FinalizeCollection();

            cellVars.AddAll(variableBuilder);

            foreach (var variable in cellVars.Variables)
            {
                // Every collected variable name must be a cell reference, or ParseCellReference
                // throws ArgumentException.
                result.Add(ParseCellReference(variable.Name));
            }
            return result;
        }

        /// <summary>
        /// Matches all A1-style cell references from a given string
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="formula"> A raw or processed Lanvalin formula</param>
        /// <returns></returns>
        public static List<(int, int)> MatchCellRefs(PageInfo pageInfo, string formula)
        {
            var result = new List<(int, int)>();
            var matches = CellReferenceCollectionBuilder.ReferenceRegex.Matches(formula);

            foreach (Match match in matches)
            {
                // Duplicate references are kept, in the order they appear in the formula.
                result.Add(ParseCellReference(match.Value));
            }
            return result;
        }

        /// <summary>
        /// Checks if the current environment is a web app environment (IIS, etc.)
        /// </summary>
        public static bool IsWebApp
        {
            get
            {
                // This is true only on a thread that carries a request context. Background work
                // started from a request sees false.
                return (HttpContext.Current != null);
            }
        }

        /// <summary>
        /// Removes script attack text
        /// </summary>
        /// <param name="text">text to clean</param>
        /// <returns></returns>
        public static string RemoveScriptAttacks(string text)
        {
            // Any setting other than Aggressive uses the safe variant.
            if (SystemConfiguration.InputSanitization == InputSanitizationMethod.Aggressive)
            {
                return InputSanitizer.RemoveScriptAttacksAggressive(text);
            }
            else //Safe
            {
                return InputSanitizer.RemoveScriptAttacksSafe(text);
            }
        }

        /// <summary>
        /// Removes excel attacks from the given text
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string RemoveExcelAttacks(string text)
        {
            // Only the Aggressive setting strips these. Otherwise the text is returned unchanged.
            if (SystemConfiguration.InputSanitization == InputSanitizationMethod.Aggressive)
            {
                return InputSanitizer.RemoveExcelAttacks(text);
            }

            return text;
        }

        /// <summary>
        /// Removes the formatting tags <b> <i> <u> from the given <paramref name="text"/>.
        /// </summary>
        /// <param name="text"></param>
        public static string RemoveFormattingTags(string text)
        {
            return formatTags.Replace(text, "");
        }

        /// <summary>
        /// Combines an array of stings into a single string using the given delimiter.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static string CombineStrings(string[] str, string delimiter = "|~|")
        {
            // Null and empty arrays both give "". An array holding a single "" also gives "", so
            // the round trip through SplitString cannot tell these apart.
            if (str == null || str.Length == 0)
            {
                return "";
            }

            var sb = new StringBuilder();
            
            for (int i = 0; i < str.Length; ++i)
            {
                sb.Append(str[i]);
                if (i != str.Length - 1)
                {
                    sb.Append(delimiter);
                }
                
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits a string into an array of strings using the given delimiter.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        public static string[] SplitString(string str, string delimiter = "|~|")
        {
            // "" splits to one empty element, while null gives an empty array. Elements that
            // contain the delimiter split into extra elements.
            return str != null ? str.Split(new string[] { delimiter }, StringSplitOptions.None) : new string[0];
        }

        /// <summary>
        /// Returns true if the given column type is a date type column
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static bool IsDateTimeDataType(int dataType)
        {
            switch(dataType)
            {
                case Constants.DataType.DateTime:
                case Constants.DataType.Date:
                case Constants.DataType.Time:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true if the given column type is a number data type
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static bool IsNumberDataType(int dataType)
        {
            switch(dataType)
            {
                case Constants.DataType.Integer:
                case Constants.DataType.Float:
                case Constants.DataType.Double:
                case Constants.DataType.Currency:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gets the application version
        /// </summary>
        public static Version GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Gets the application version as a string
        /// </summary>
        public static string GetVersionString()
        {
            var version = GetVersion();
            return string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
        }

        /// <summary>
        /// Given a string of text and a font, splits a string into multiple strings such that each component is at most the given width.
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="str"></param>
        /// <param name="width"></param>
        /// <param name="font"></param>
        /// <param name="lineSplit"></param>
        /// <returns>An array of strings guaranteed to be less than or equal to the given width.</returns>
        public static string[] WordWrapString(PageInfo pageInfo, string str, float width, Font font, string lineSplit)
        {
            var output = new List<string>();
            var wordSplit = new[] { ' ', '-', '\t' };
            
            // Wordify yields separator and word tokens followed by a lineSplit marker after every
            // input line. Every input line, including empty ones, therefore produces at least one
            // output entry.
            string[] words = Wordify(str, wordSplit, lineSplit);

            // A lone " " token counts as one fifth of the measured space width. Tabs and other
            // tokens use their full measured width. All widths are in points, like the width
            // argument.
            float spaceSize = .2f * PixelsToPoints(pageInfo.MeasureText.GetWidth(" ", font, Int32.MaxValue, false));

            float runningWidth = 0.0f;
            bool first = true;
            var line = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                var word = words[i];
                // The marker flushes the current line even when it is empty, so blank input lines
                // survive as empty strings.
                if (word == lineSplit)
                {
                    output.Add(line.ToString());
                    line = new StringBuilder();
                    runningWidth = 0.0f;
                    first = true;
                    continue;
                }

                float wordWidth;
                if (word == " ")
                {
                    wordWidth = spaceSize;
                }
                else 
                {
                    wordWidth = PixelsToPoints(pageInfo.MeasureText.GetWidth(word, font, Int32.MaxValue, false));
                }

                // The word won't fit.
                // split the word
                if (runningWidth + wordWidth > width)
                {
                    // Start a new line if we're running
                    if (runningWidth > 0.0f)
                    {
                        // The current line is flushed before an oversized word is handled, so a
                        // broken word always starts a fresh output line.
                        output.Add(line.ToString());
                        line = new StringBuilder();
                        runningWidth = 0.0f;
                    }
                    // can't fit on one
                    while (wordWidth > width)
                    {
                        int maxWord = word.Length - 1;
                        // This finds the longest prefix of the word that still fits. If even one
                        // character is too wide, maxWord drops to -1, because the empty prefix
                        // measures zero.
                        while (PixelsToPoints(pageInfo.MeasureText.GetWidth(word.Substring(0, maxWord + 1), font, Int32.MaxValue, false)) > width)
                        {
                           maxWord--;
                        }
                        // Each piece is at least one character, so the outer loop always shortens
                        // the word. A single character wider than width is still emitted on its
                        // own line.
                        maxWord = Math.Max(maxWord, 1);

                        output.Add(word.Substring(0, maxWord));
                        word = word.Substring(maxWord);
                        wordWidth = PixelsToPoints(pageInfo.MeasureText.GetWidth(word, font, Int32.MaxValue, false));
                    }
                }
                
                // At the start of a wrapped line (running width zero), any token containing a
                // space, hyphen or tab is skipped. The first token after an input line break is
                // always kept, because only the line-split marker sets first back to true.
                if ((runningWidth == 0.0f && word.IndexOfAny(wordSplit) != -1) && first == false)
                {
                    continue;
                } 

                line.Append(word);
                runningWidth += wordWidth;
                first = false;
            }

            // Nothing remains in line after the loop, because Wordify always ends the token list
            // with a line-split marker.
            return output.ToArray();
        }

        private static String[] Wordify(String str, char[] wordSplit, string lineSplit)
        {
            var words = new List<String>();
            var lines = str.Split(new string[] { lineSplit }, StringSplitOptions.None);
            foreach (var s in lines)
            {
                int start = 0;
                int index = -1;
                do
                {
                    // Tokens for "ab cd-ef" are "ab", " ", "cd-", "ef", then lineSplit. Whitespace
                    // becomes its own token, while a hyphen stays attached to the text before it.
                    index = s.IndexOfAny(wordSplit, start);
                    if (index == -1)
                    {
                        words.Add(s.Substring(start));
                    }
                    else if (index == start)
                    {
                        // Consecutive separators each become a one-character token, e.g. "a  b"
                        // gives "a", " ", " ", "b".
                        words.Add(s.Substring(start, 1));
                        start = start + 1;
                    }
                    else
                    {
                        String e = s.Substring(start, index - start);
                        char c = s.Substring(index, 1)[0];
                        if (Char.IsWhiteSpace(c))
                        {
                            words.Add(e);
                            words.Add(c.ToString());
                        }
                        else
                        {
                            words.Add(e + c);
                        }
                        start = index + 1;
                    }
                } while (index != -1);

                words.Add(lineSplit);
            }
            return words.ToArray();
        }

        /// <summary>
        /// Translates a list of object id's to an aliased (human readable) string for the current user.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ConvertIdToAlias(PageInfo pageInfo, string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return string.Empty;
            }

            //Check if we're dealing with a formula or a plain string
            if (data.StartsWith("="))
            {
                //Need to treat formulas differently than a simple object id
                return CellFormula.ConvertDbToAliasNamesNoReport(pageInfo, data);
            }
            else
            {
                // Text not starting with "=" is treated as a single id, not as a list.
                return pageInfo.GetMnemonicFromId(data);
            }
        }

        /// <summary>
        /// Translates a list of aliased (human readable) strings to their respective object id.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ConvertAliasToId(PageInfo pageInfo, string clientData)
        {
            if (string.IsNullOrWhiteSpace(clientData))
            {
                return string.Empty;
            }
            //Check if we're dealing with a formula or a plain string
            if (clientData.StartsWith("="))
            {
                //Need to treat formulas differently than a simple object id
                return CellFormula.ConvertAliasToDbNamesNoReport(pageInfo, clientData);
            }
            else
            {
                // Text not starting with "=" is treated as a single alias.
                return pageInfo.GetIdFromMnemonic(clientData);
            }
        }

        /// <summary>
        /// Combines the path2 to path1 and puts a backslash at the end of path1 based on the OS machine if need be.
        /// </summary>
        /// <param name="path1"></param>
        /// <param name="path2"></param>
        /// <returns></returns>
        public static string CombinePath(string path1, string path2)
        {
            // The separator is a backslash if either path has one, otherwise a slash if either has
            // one, otherwise the stored separator. The other kind is then rewritten to match.
            char directorySep = (path1.IndexOf('\\') >= 0 || path2.IndexOf('\\') >= 0) ? '\\' : (path1.IndexOf('/') >= 0 || path2.IndexOf('/') >= 0) ? '/' : SavedDirectorySeparatorChar;
            char offDirectorySep = (directorySep == '/') ? '\\' : '/';

            path1 = path1.Replace(offDirectorySep, directorySep);
            path2 = path2.Replace(offDirectorySep, directorySep);

            // Trailing separators on path1 and leading ones on path2 are trimmed so exactly one is
            // inserted. For example, ("a/b/", "/c\\d") gives "a\\b\\c\\d". An empty path2 leaves a
            // trailing separator.
            path1 = Regex.Replace(path1, string.Format(@"\{0}+$", directorySep), "");
            path2 = Regex.Replace(path2, string.Format(@"^\{0}+", directorySep), "");

            return string.Format("{0}{1}{2}", path1, directorySep, path2);
        }

        /// <summary>
        /// Given an image path, returns a url with protocol & domain to the given image.
        /// The difference between this and WrImageResourceHelper.GetImageSrc() is that this function properly handles
        /// connecting to either a website or an HTTP server.
        /// Given "baseAppUrl" : "http://localhost/Lanvalin/QuaneVo.Web.App/"
        /// Will return "http://localhost/Lanvalin/QuaneVo.Web.App/WrImageResource.axd?f=12345..."
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="imageFn"></param>
        /// <returns></returns>
        public static string GetFullImageSrc(PageInfo pageInfo, string imageFn)
        {
            // If a custom app URL isn't set, use the base one
            var baseAppUrl = !String.IsNullOrEmpty(pageInfo.WebAppBaseUrl) ? pageInfo.WebAppBaseUrl : pageInfo.SetupData.RawData.baseAppUrl;
            
            
            // Only names starting with "http" skip the base URL. The base URL must end with "/",
            // because it is concatenated directly.
            var isAbsoluteURL = imageFn.IndexOf("http") == 0;     // Use indexOf as imageFn can be http or https
            return string.Format("{0}{1}", (isAbsoluteURL) ? "" : baseAppUrl, GetImageSrc(pageInfo, imageFn));
        }

        /// <summary>
        /// Constructs a relative URL to an image and wraps it in an '<img src=... />' tag, ready for the report builder.
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="imageFn"></param>
        /// <returns></returns>
        public static string GetImageSrcHtml(PageInfo pageInfo, string imageFn, bool closeElement = true)
        {
            // Get the image's dimensions if we can
            using (Bitmap imageProperties = new Bitmap(Path.Combine(pageInfo.SetupData.TempPath, imageFn)))
            {
                // The image file is opened from the temp path just to read its size, so it must
                // exist there and be a readable image. With closeElement false the tag stays open
                // for the caller to finish.
                return $"<img src='{GetFullImageSrc(pageInfo, imageFn)}' data-cellimage draggable='false' style='height:{imageProperties.Height}px;width:{imageProperties.Width}px'{(closeElement ? " />" : "")}";
            }
        }

        /// <summary>
        /// Constructs a URL to read the image from
        /// </summary>
        /// <param name="imageFn"></param>
        /// <returns></returns>
        public static string GetImageSrc(PageInfo pageInfo, string imageFn)
        {
            // The handler expects the file name (f), the temp path (t) and the cloud-service
            // setting (c), each encrypted separately.
            return $"WrImageResource.axd?" +
                $"f={SymmetricCryptography.EncryptData(imageFn, true)}" +
                $"&t={SymmetricCryptography.EncryptData(pageInfo.SetupData.WebAppTempPath, true)}" +
                $"&c={SymmetricCryptography.EncryptData(pageInfo.SetupData.General.TempCloudService, true)}";
        }

        /// <summary>
        /// Reads an image, returning a data string and a report cell type.
        /// Returns the data encoded in base 64 and if the data was originally an embedded image,
        /// for handling them as a cell type of Ct.cEmbeddedImage or Cell.cTempImage
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="imageData"></param>
        /// <param name="cellType"></param>
        /// <returns></returns>
        public static string GetImageString(PageInfo pageInfo, UdfLoadImageData imageData, out CellType cellType)
        {
            try
            {
                switch(imageData.ImageType)
                {
                    case UdfLoadImageType.Db:
                        try
                        {
                            using (MemoryStream stream = new MemoryStream(Base64Encoding.Decode(imageData.ImageTag)))
                            {
                                // This call only checks that the decoded bytes form a loadable
                                // image. The original base64 is returned unchanged.
                                Image.FromStream(stream);
                                cellType = CellType.EmbeddedImage;
                                return imageData.ImageTag;
                            }
                        }
                        catch
                        {
                            // The image wasn't properly base64 encoded it might be in raw form like binary data
                            // retrieved from an outside source like a database
                            Bitmap bitMap = (Bitmap)TypeDescriptor.GetConverter(typeof(Bitmap)).ConvertFrom(Base64Encoding.Decode(imageData.ImageTag));
                            // Data the first check rejects is decoded again, converted through the
                            // Bitmap type converter and re-encoded as PNG.
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // even if the actual data is a vector (metafile) we'll store it into a raster image format in the report
                                // so it can be positioned relative to other objects
                                bitMap.Save(ms, ImageFormat.Png);
                                cellType = CellType.EmbeddedImage;
                                return Base64Encoding.Encode(ms.GetBuffer());
                            }
                        }
                    case UdfLoadImageType.Path:
                        // Returns relative URL
                        if (imageData.ImageTag.StartsWith("<img src="))
                        {
                            // The LoadImage function is user facing, meaning that to specify a custom image, this function expects one
                            // to be formatted as a full URL
                            cellType = CellType.TempImage;
                            return imageData.ImageTag;
                        }
                        else
                        {
                            cellType = CellType.EmbeddedImage;
                            return Base64Encoding.CreateEmbeddedImage(imageData.ImageTag);
                        }
                    case UdfLoadImageType.Url:
                        using (Stream responseStream = WebRequest.Create(imageData.ImageTag).GetResponse().GetResponseStream())
                        {
                            var image = Image.FromStream(responseStream);
                            var format = image.RawFormat;
                            using (var ms = new MemoryStream())
                            {
                                // A fetched image is re-saved in its own original format.
                                image.Save(ms, format);
                                cellType = CellType.EmbeddedImage;
                                return Base64Encoding.Encode(ms.GetBuffer());
                            }
                            
                        }
                    default:
                        cellType = CellType.Text;
                        logger.Error($"Invalid image type specified: '{imageData.ImageType}'");
                        // This exception is caught by the general handler below, which logs again
                        // and throws an equivalent message.
                        throw new Exception(pageInfo.LanguageDict.GetInfo("ErrorLoadingImage", false).Html);
                }
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.SecureChannelFailure)
            {
                // This only adds a log hint. The caller receives the same localized error as for
                // any other failure.
                string message = "Couldn't fetch the image due to a Secure Channel Falure.  " +
                    "Try setting SecurityProtocol in appSettings.config to Tls12 (see https://support.example/hc/en-us/articles/Application-Settings)";
                logger.Error(message);
                cellType = CellType.Text;
                throw new Exception(pageInfo.LanguageDict.GetInfo("ErrorLoadingImage", false).Html);
            }
            catch (Exception ex)
            {
                logger.Error("Error encountered while loading image: " + ex.Message);
                cellType = CellType.Text;
                throw new Exception(pageInfo.LanguageDict.GetInfo("ErrorLoadingImage", false).Html);
            }
        }

        /// <summary>
        /// Returns a path to a subdirectory within the application dir
        /// </summary>
        /// <param name="subdir"></param>
        /// <returns>identify the path based on the subdirectory</returns>
        public static string GetApplicationDir(string subdir = "")
        {
            subdir = subdir ?? "";

            // The first caller fixes the directory for the rest of the process. A rooted subdir
            // replaces the base entirely, as Path.Combine does.
            if (applicationDir != null)
            {
                return Path.Combine(applicationDir, subdir);
            }

            if (PageInfo.IsWebApp)
            {
                applicationDir = PathInfo.MapPath(".", true);
            }
            else
            {
                if (HttpContext.Current != null)
                {
                    applicationDir = HttpRuntime.AppDomainAppPath;
                    // A root whose last segment is "rest" (any case) is replaced by its parent.
                    if (Path.GetFileName(applicationDir).ToLower() == "rest")
                        applicationDir = Path.GetDirectoryName(applicationDir);
                }
                else
                {
                    // Outside any request, this uses the folder of the executing assembly.
                    applicationDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                }
            }

            return Path.Combine(applicationDir, subdir);
        }

        /// <summary>
        /// Returns a file system path to a given subdirectory based on the paths given in the appSettings.config file
        /// </summary>
        /// <param name="subdir">Path of the subdirectory to be appended to the file system</param>
        /// <returns>Identify the path based on the subdirectory</returns>
        public static string GetWebAppDir(string subdir = "")
        {
            subdir = subdir ?? "";

            // The base is appPath from the cached setup data. A null subdir is treated as empty.
            PageInfo pageInfo = PageInfoCache.GetPageInfo(true);
            return System.IO.Path.Combine(pageInfo.SetupData.RawData.appPath, subdir);                      
        }

        public static string GetConfigFile(PageInfo pageInfo, string fileName, string subDir = null, bool useAppDir = false)
        {

            string configPath;
            // With useAppDir, the application's Config folder is preferred, and the configured
            // path is used only when that folder is missing and the configured path exists.
            if (useAppDir)
            {
                configPath = GetApplicationDir("Config");
                if (!Directory.Exists(configPath) && 
                    !string.IsNullOrEmpty(pageInfo.SetupData.RawData.configPath) && 
                    Directory.Exists(pageInfo.SetupData.RawData.configPath))
                {
                    configPath = pageInfo.SetupData.RawData.configPath;
                }
            }
            else
            {
                configPath = pageInfo.SetupData.RawData.configPath;
            }
            
            string dir = null;
            // In the web app the mapped Config folder always wins, whatever configPath holds.
            if (PageInfo.IsWebApp)                     
            {
                dir = PathInfo.MapPath("Config", true);                                  // Since this is used in web environment
            }
            else if (PageInfo.IsSchedulerService)
            { 
                // The scheduler uses configPath only together with useAppDir. In every other case
                // it uses the application Config folder.
                if (!string.IsNullOrEmpty(configPath) & useAppDir)       // If we are using appdir and the path was specified then use it   
                {
                    dir = configPath;
                }
                else                                                     // Otherwise prefer the app dir before the current dir
                {
                    dir = GetApplicationDir("Config");
                }
            }
            else if (configPath != null)
            {
                // An empty configPath also reaches here, which leaves fileName relative to the
                // current directory.
                dir = configPath;
            }
            else
            {
                dir = Environment.CurrentDirectory;
            }
            if (subDir != null)
            {
                return Path.Combine(dir, subDir, fileName);                                                              
            }
            else
            {
                return Path.Combine(dir, fileName);
            }
        }

        /// <summary>
        /// Does a quick parse of the formula text to determine if the formula in question is sortable.
        /// Sortable defined as not created of any aggregate functions.
        /// </summary>
        /// <param name="pageInfo"> pageInfo object</param>
        /// <param name="formulaText">formula text of the object to parse</param>
        /// <returns>returns true if the object can be sorted.</returns>
        public static bool IsFormulaSortable(PageInfo pageInfo, string formulaText)
        {
            // The text tests are case-insensitive substring searches, so these names anywhere in
            // the formula make it unsortable.
            return !AggFunctionParser.IsMatch(pageInfo, formulaText) && 
                formulaText.ToLower().IndexOf("loadimage") == -1 &&
                formulaText.ToLower().IndexOf("excelformula") == -1 &&
                formulaText.ToLower().IndexOf("hyperlink") == -1;
        }

        /// <summary>
        /// Converts the export type to a string
        /// </summary>
        /// <param name="type">Export type</param>
        /// <returns>Returns the enumeration type in the form of a lowercase string.</returns>
        public static string GetExportTypeText(wrExportType type)
        {
            // Every value not listed, including Default, maps to "default".
            switch (type)
            {
                case wrExportType.Html:
                    return "html";
                case wrExportType.Excel:
                    return "excel";
                case wrExportType.Pdf:
                    return "pdf";
                case wrExportType.Rtf:
                    return "rtf";
                case wrExportType.Csv:
                    return "csv";
                case wrExportType.Empty:
                    return "empty";
                case wrExportType.Json:
                    return "json";
                case wrExportType.Etl:
                    return "etl";
                default:
                    return "default";
            }
        }

        /// <summary>
        /// Converts the report type in the form of a string to the enumeration type.
        /// </summary>
        /// <param name="typeStr">String parameter of the report type export name.</param>
        /// <returns>Returns the converted enumeration type.</returns>
        public static wrExportType GetExportType(string typeStr)
        {
            // This is the inverse of GetExportTypeText; keep the two in step. Unknown text,
            // including "default", maps to Default.
            switch (typeStr.ToLower())
            {
                case "html":
                    return wrExportType.Html;
                case "excel":
                    return wrExportType.Excel;
                case "pdf":
                    return wrExportType.Pdf;
                case "rtf":
                    return wrExportType.Rtf;
                case "csv":
                    return wrExportType.Csv;
                case "empty":
                    return wrExportType.Empty;
                case "json":
                    return wrExportType.Json;
                case "etl":
                    return wrExportType.Etl;
                default:
                    return wrExportType.Default;
            }
        }

        /// <summary>
        /// Returns true if the api action is a "new" report action
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public static bool IsNewReportAction(wrApiAction action)
        {
            return action == wrApiAction.NewAdvancedReport ||
                    action == wrApiAction.NewExpressReport ||
                    action == wrApiAction.NewCrossTabReport ||
                    action == wrApiAction.NewDashboardReport ||
                    action == wrApiAction.NewExpressView;
        }

        /// <summary>
        /// Converts a Client DateTime into a Server DateTime.
        /// </summary>
        /// <param name="pageInfo">Generic class Variable</param>
        /// <param name="clientDateTime">Client time variable</param>
        /// <returns>DateTime object using server time zone.</returns>
        /// <remarks>
        /// If the current time zone doesnt have a adjustment rule
        /// then the result would be based on the standard GMTOffset
        /// </remarks>
        public static DateTime ConvertToServerDateTime(PageInfo pageInfo, DateTime clientDateTime)
        {
            // The MinValue and MaxValue sentinels pass through untouched, since shifting them
            // would leave the DateTime range and throw.
            if (clientDateTime == DateTime.MaxValue || clientDateTime == DateTime.MinValue)
            {
                return clientDateTime;
            }

            if (pageInfo.SetupData.General.ServerTimeZoneOffset.HasValue)
            {
                // The server time is the client time minus the offset in hours, so offset 2 turns
                // 14:00 into 12:00.
                return clientDateTime.AddHours((double)pageInfo.SetupData.General.ServerTimeZoneOffset.Value * -1d);
            }
            else
            {
                return ExternalInterface.ConvertToServerDateTime(pageInfo, clientDateTime);
            }
        }

        /// <summary>
        /// Converts a Server DateTime into a Client DateTime.
        /// </summary>
        /// <param name="pageInfo">Generic class Variable</param>
        /// <param name="serverDateTime">Server time variable.</param>
        /// <returns>DateTime object using client time zone.</returns>
        /// <remarks>
        /// If the current time zone doesnt have a adjustment rule
        /// then the result would be based on the standard GMTOffset
        /// </remarks>
        public static DateTime ConvertToClientDateTime(PageInfo pageInfo, DateTime serverDateTime)
        {
            if (serverDateTime == DateTime.MaxValue || serverDateTime == DateTime.MinValue)
            {
                return serverDateTime;
            }
            
            if (pageInfo.SetupData.General.ServerTimeZoneOffset.HasValue)
            {
                var converter = TZConverterFactory.GetConverter(pageInfo);
                // The Local kind makes the conversion to Instant read the value as server-local
                // time. The result has Unspecified kind.
                return converter.GetLocalDateTime(Instant.FromDateTimeOffset(DateTime.SpecifyKind(serverDateTime, DateTimeKind.Local))).ToDateTimeUnspecified();
            }
            else
            {
                return ExternalInterface.ConvertToClientDateTime(pageInfo, serverDateTime);
            }
        }

        /// <summary>
        /// Converts a Client TimeSpan into a Server TimeSpan
        /// </summary>
        /// <param name="pageInfo">Generic class Variable</param>
        /// <param name="clientTimeSpan">Client time variable</param>
        /// <returns>DateTime object using server time zone.</returns>
        public static TimeSpan ConvertToServerTimeSpan(PageInfo pageInfo, TimeSpan clientTimeSpan)
        {
            if (pageInfo.SetupData.General.ServerTimeZoneOffset.HasValue)
            {
                // Only whole hours shift, because the offset is truncated to int (5.5 becomes 5).
                // Minutes and seconds are kept, while days and milliseconds are dropped. For
                // example, 01:30 with offset 3 gives -2, which wraps to 22:30.
                var newTimeSpan = clientTimeSpan.Hours - (int)pageInfo.SetupData.General.ServerTimeZoneOffset.Value;
                if (newTimeSpan < 0)
                {
                    newTimeSpan += 24;
                }
                else if (newTimeSpan > 23)
                {
                    newTimeSpan -= 24;
                }

                return new TimeSpan(newTimeSpan, clientTimeSpan.Minutes, clientTimeSpan.Seconds);
            }
            else
            {
                // Today's date anchors the conversion, so today's offset applies. TimeOfDay
                // discards any day change.
                return ExternalInterface.ConvertToServerDateTime(pageInfo, DateTime.Today + clientTimeSpan).TimeOfDay;
            }
        }

        /// <summary>
        /// Converts a Server TimeSpan into a Client TimeSpan
        /// </summary>
        /// <param name="pageInfo">Generic class Variable</param>
        /// <param name="serverTimeSpan">Server time variable</param>
        /// <returns></returns>
        public static TimeSpan ConvertToClientTimeSpan(PageInfo pageInfo, TimeSpan serverTimeSpan)
        {
            if (pageInfo.SetupData.General.ServerTimeZoneOffset.HasValue)
            {
                // This is the inverse shift: 22:15 with offset 3 gives 25, which wraps to 01:15.
                var newTimeSpan = serverTimeSpan.Hours + (int)pageInfo.SetupData.General.ServerTimeZoneOffset.Value;
                if (newTimeSpan < 0)
                {
                    newTimeSpan += 24;
                }
                else if (newTimeSpan > 23)
                {
                    newTimeSpan -= 24;
                }

                return new TimeSpan(newTimeSpan, serverTimeSpan.Minutes, serverTimeSpan.Seconds);
            }
            else
            {
                return ExternalInterface.ConvertToClientDateTime(pageInfo, DateTime.Today + serverTimeSpan).TimeOfDay;
            }
        }

        #region IsValidEmail

        private static Regex emailRegex = new Regex(@"^[\w\!#\$%\&'\*\+/=\?\^_`{|}~\-]+[\w\._\-\&\!#\$%'\*\+/=\?\^`{|}~\\\:]*[\w_\-\&\!#\$%'\*\+/=\?\^`{|}~\\\:]*@(?:[\w\-]+\.?)*[\w]\.[a-zA-Z]{2,63}$", RegexOptions.None, TimeSpan.FromSeconds(5));
        /// <summary>
        /// Checks the Regex pattern for an email.
        /// </summary>
        /// <param name="email">String email preferably from the widget.</param>
        /// <returns>True if it is a valid email format otherwise false.</returns>
        public static bool IsValidEmail(string email)
        {
            try
            {
                return emailRegex.Match(email).Success;
            }
            catch (RegexMatchTimeoutException)
            {
                // A pattern that runs past the 5-second limit is treated as an invalid address
                // rather than an error.
                return false;
            }
        }

        #endregion

        #region UpdateObjectValue

        /// <summary>
        /// Updates the value of object property.
        /// </summary>
        /// <param name="obj">Object</param>
        /// <param name="name">Name of property</param>
        /// <param name="value">Value of property</param>
        public static void UpdateObjectValue(object obj, string name, object value)
        {
            // A null value leaves the property unchanged, so this cannot be used to clear a
            // property.
            if (value != null)
            {
                PropertyInfo propinfo = obj.GetType().GetProperty(name);
                // The property must exist, because GetProperty returns null for unknown names.
                if (propinfo.PropertyType.IsEnum)
                {
                    Type valueType = obj.GetType().GetProperty(name).PropertyType;
                    // Enum properties need a string value, parsed case-sensitively as a member
                    // name or a number. Other properties take the value as-is with no conversion.
                    propinfo.SetValue(obj, Enum.Parse(valueType, (string)value), null);
                }
                else
                {
                    propinfo.SetValue(obj, value, null);
                }
            }
        }

        #endregion

        #region Compare

        /// <summary>
        /// Compares the type of two valuables and return the comparison value of the command.
        /// </summary>
        /// <param name="value1">First valuable variable.</param>
        /// <param name="value2">Second valuable variable.</param>
        /// <returns>
        /// Returns string format if types are different. 
        /// Otherwise returns datetime, decimal or string.
        /// </returns>
        public static int Compare(string value1, string value2)
        {
            DateTime date1;
            DateTime date2;
            decimal decimal1, decimal2;

            // Dates win over numbers, and numbers win over text, only when both values parse the
            // same way. "2" vs "10" compares numerically (-1), while "5" vs "abc" falls back to a
            // culture-sensitive string compare.
            if (DateTime.TryParse(value1, out date1) && DateTime.TryParse(value2, out date2))
            {
                return date1.CompareTo(date2);
            }
            else if (decimal.TryParse(value1, NumberStyles.Any, PageInfo.InternalCulture, out decimal1) &&
                    decimal.TryParse(value2, NumberStyles.Any, PageInfo.InternalCulture, out decimal2))
            {
                return decimal1.CompareTo(decimal2);
            }
            return string.Compare(value1, value2);
        }

        #endregion

        /// <summary>
        /// Converts a column number to an excel-style column label.
        /// </summary>
        /// <param name="colNum"></param>
        /// <returns></returns>        
        public static string GetExcelLabel(int colNum)
        {
            int TEMP_LIMIT = 5;
            // Five slots allow labels up to "ZZZZZ", which is colNum 12356629. A larger colNum
            // runs past the array.
            int[] digits = new int[TEMP_LIMIT];

            // get each digit
            int j = 0;
            int num = colNum;
            do
            {
                // This is bijective base 26: 0 -> "A", 25 -> "Z", 26 -> "AA", 27 -> "AB". The
                // subtraction of 1 makes "A" act as the zero digit of each higher place.
                digits[j] = num % 26;
                j++;
                num = (num / 26) - 1;
            } while (num >= 0);

            Byte[] letters = new byte[j];
            for (int k = 0; k < j; k++)
                letters[k] = Convert.ToByte(digits[(j - k - 1)] + 65);

            return new ASCIIEncoding().GetString(letters);
        }

        /// <summary>
        /// Attempt to open a given file with some number of retries.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="mode"></param>
        /// <param name="access"></param>
        /// <param name="timesToRetry"></param>
        /// <param name="timeBetweenAttempts"></param>
        /// <returns>Returns the FileStream</returns>
        /// <exception cref="FileNotFoundException">File can't be found or be opened</exception>
        public static FileStream TryOpenFile(string filePath, FileMode mode, System.IO.FileAccess access, int timesToRetry = 5, int timeBetweenAttempts = 500)
        {
            // Read access lets other readers share the file but blocks writers. Any other access
            // shares nothing.
            FileShare share = (access == System.IO.FileAccess.Read) ? FileShare.Read : FileShare.None;      // Read only locks for write
            int attempt;
            for (attempt = 1; attempt <= timesToRetry; attempt++)
            {
                try
                {
                    return new FileStream(filePath, mode, access, share, FileStreamBufferSize);
                }
                catch (IOException)
                {
                    // FileNotFoundException is an IOException, so a missing file is also retried.
                    // With the defaults, that means 5 attempts and about 2 seconds of sleeping
                    // before the error surfaces. Non-IO exceptions are thrown at once.
                    if (attempt == timesToRetry)
                    {
                        throw;
                    }
                    Thread.Sleep(timeBetweenAttempts);
                }
            }
            // This is reached only when timesToRetry is below 1 and the loop never runs.
            throw new Exception("Should never get here");
        }
        /// <summary>
        /// This gives a 64 KiB buffer for every stream opened by TryOpenFile.
        /// </summary>
        public static readonly int FileStreamBufferSize = 65536;

        /// <summary>
        /// Given a dataset id and SQL statement, returns the dataset.
        /// This should be used in outside code where you just want to get a dataset.
        /// Otherwise use the methods directly in the reports code.
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <param name="sqlStmt"></param>
        /// <returns></returns>
        public static DataSet GetDataSet(int dataSourceId, string sqlStmt)
        {
            return GetDataSet(SessionVar.GetPageInfo(true), dataSourceId, sqlStmt);
        }

        public static DataSet GetDataSet(PageInfo pageInfo, int dataSourceId, string sqlStmt)
        {
            DataObjectBase dataObject = DataObjectBase.GetDataObject(pageInfo, dataSourceId, "sql", true);
            // When the cloud service handles SQL, the statement goes there instead of through the
            // local connection.
            if (!DataCloudService.IsInvokeSql(pageInfo))
            {
                return dataObject.DbConnect.Execute(sqlStmt, null, DataObjectCallType.Data, null);
            }
            else
            {
                return DataCloudService.InvokeSql(pageInfo, dataObject.DataSource, sqlStmt);
            }
        }

        /// <summary>
        /// Given a string of the form:  "..", ".." ,... parses the string and returns a list where each .. is the element
        /// Nested double qoutes are respected just slashed into the list output.
        /// </summary>
        /// <param name="stringToParse"></param>
        /// <returns>Delimited- string</returns>
        public static List<string> ParseQuotedCommaSepString(string stringToParse)
        {
            // In "\"a\", \"b,c\"", the lazy group with the end-of-entry check yields "a" and
            // "b,c", so commas inside quotes survive. Text outside quotes is ignored.
            Regex rx = new Regex("\"(.+?)\" *(,+?|$)", RegexOptions.Compiled);           // Non eager match of anything within "" and followed with 0 or more whitespace then a ',':
                                                                                             //  Regex to get each parts of list
            MatchCollection matches = rx.Matches(stringToParse);
            List<string> result = new List<string>();
            foreach (Match match in matches)
            {
                // This keeps everything between the first and last quote of the match.
                result.Add(match.ToString().Substring(1, match.ToString().LastIndexOf('"') - 1));  // exclude the qoutes
            }
            return result;
        }

        /// <summary>
        /// Given a string, try to cast it to a IComparable value that better represents the value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static IComparable GetBestValueType(string value)
        {
            decimal decRes;
            // Decimal is tried first, so "2020" comes back as a decimal, not a date. Both parses
            // use the current culture. Values of different types cannot be compared with each
            // other through IComparable.
            if (decimal.TryParse(value, out decRes))
            {
                return decRes;
            }
            DateTime dtRes;
            if (DateTime.TryParse(value, out dtRes))
            {
                return dtRes;
            }
            return value;
        }

        public static string GetElemTypeStrFromReportType(wrReportType type)
        {
            if (type == wrReportType.Dashboard)
            {
                return "dashboard";
            }
            else if (type == wrReportType.Express)
            {
                return "express";
            }
            else if (type == wrReportType.Chained)
            {
                return "chained";
            }
            else if (type == wrReportType.Visualization)
            {
                return "visualization";
            }
            else if (type == wrReportType.ExpressView)
            {
                return "expressview";
            }
            // Any report type not listed above maps to "advanced".
            return "advanced";
        }

        /// <summary>
        /// Handles a System activity log, generating a record based on type. 
        /// A report based audit will create a record or update a current one if the type is execute
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="type"></param>
        /// <param name="transactionId"></param>
        /// <param name="auditId"></param>
        /// <returns></returns>
        public static long SystemAuditMgr(PageInfo pageInfo, AuditConfig type, string transactionId = null, long auditId = -1)
        {
            // Returns 0 without touching the audit store when this audit type is not collected.
            if (type.IsCollected == false)
            {
                return 0;
            }
            var userIdParam = pageInfo.SetupData.Parameters.GetParameter("userId", true);
            var companyIdParam = pageInfo.SetupData.Parameters.GetParameter("companyId", true);
            // Without a configured name, the store is "Monitoring.sqlite" relative to the current
            // directory.
            var audit = new SystemAudit(pageInfo.SetupData.MonitoringDbName == null ? "Monitoring.sqlite" : Path.Combine(pageInfo.SetupData.MonitoringDbPath, pageInfo.SetupData.MonitoringDbName));
            if (pageInfo.ReportObjectFactory.Active == null)
            {
                return audit.Audit(new NonReportAuditObject(Utilities.GetIPv4(), type,
                        userIdParam == null ? null : userIdParam.Value,
                        companyIdParam == null ? null : companyIdParam.Value,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            }

            // With an active report, no transaction id gives a generic report audit. A transaction
            // id gives an execution audit tied to auditId (default -1).
            if (transactionId == null)
            {
                return audit.Audit(new GenericReportAuditObject(Utilities.GetIPv4(), pageInfo.ReportObjectFactory.Active.Name,
                        Utilities.GetElemTypeStrFromReportType(pageInfo.ReportObjectFactory.Active.ReportType),
                        type,
                        userIdParam == null ? null : userIdParam.Value,
                        companyIdParam == null ? null : companyIdParam.Value,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            }

            return audit.Audit(new ExecutionAuditObject(auditId, Utilities.GetIPv4(), pageInfo.ReportObjectFactory.Active.Name,
                        Utilities.GetElemTypeStrFromReportType(pageInfo.ReportObjectFactory.Active.ReportType),
                        type,
                        transactionId,
                        userIdParam == null ? null : userIdParam.Value,
                        companyIdParam == null ? null : companyIdParam.Value,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Initialized the license for the Syncfusion XlsIO library
        /// </summary>
        public static void InitializeSyncfusionLicense()
        {
            // Needed for each app domain so it can be in the utility dll                                  
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
        }

        /// <summary>
        /// Get the first IPv4 address of a remote or local address.
        /// </summary>
        /// <param name="address">Will default to local machine if not specified.</param>
        /// <returns></returns>
        public static string GetIPv4(string address = null)
        {
            if (address == null)
            {
                // An empty host name makes Dns.GetHostEntry resolve the local machine.
                address = string.Empty;
            }
            else
            {
                // A remote address is first resolved to its host name, and that name is then
                // resolved again.
                address = Dns.GetHostEntry(address).HostName;
            }
            // This returns the last IPv4 entry of the address list. The list must contain at least
            // one IPv4 address.
            return Array.FindLast<IPAddress>(Dns.GetHostEntry(address).AddressList, a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
        }

        public static FontFamily GetFontFamily(PageInfo pageInfo, string name)
        {
            //Check if font was found so we don't re-search for it
            if (UnavailableFonts.Contains(name))
            {
                return GetFontFamily(pageInfo, DefaultFontName);
            }

            //Check to see if we have cached a font family amd return it
            if (AvailableFonts.ContainsKey(name))
            {
                return AvailableFonts[name];
            }

            //Check if font was locally installed and return it
            FontFamily fontFamily = GetLocallyLoadedFont(name);
            if (fontFamily != null)
            {
                return AvailableFonts.GetOrAdd(name, fontFamily);
            }

            try
            {
                //Check if font is system font and return it
                fontFamily = new FontFamily(name);
                return AvailableFonts.GetOrAdd(name, fontFamily);
            }
            catch
            {

            }

            //Attempt to load custom fonts
            fontFamily = LoadFontFamily(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts", name), name);
            // Lookup order is: known-missing names, the cache, fonts already loaded privately,
            // installed system fonts, then font files in Fonts\<name> under the application base
            // directory.
            if (fontFamily != null)
            {
                return AvailableFonts.GetOrAdd(name, fontFamily);
            }

            // If the default font wasn't found anywhere, there's a big issue
            if (name == DefaultFontName)
            {
                // Throwing here ends the fallback chain. Otherwise the recursive call for the
                // default font would never stop.
                throw new Exception("Could not load default font file '" + DefaultFontName + "'");
            }

            // The name is remembered as missing, so later calls go straight to the default font.
            UnavailableFonts.Add(name);
            return GetFontFamily(pageInfo, DefaultFontName);
        }

        private static FontFamily GetLocallyLoadedFont(string name)
        {
            for (int i = 0; i < LocalFontCollection.Families.Length; i++)
            {
                if (LocalFontCollection.Families[i].Name == name)
                {
                    return LocalFontCollection.Families[i];
                }
            }

            return null;
        }

        private static FontFamily LoadFontFamily(string directory, string name)
        {
            if (!Directory.Exists(directory))
            {
                logger.Error("Unable to locate the font directory ''" + directory + "'");
                return null;
            }

            var fileList = Directory.GetFiles(directory);
            int fontCount = 0;
            int potentialFonts = 0;
            foreach (var f in fileList)
            {
                // The extension check is case-sensitive, so ".TTF" files are skipped.
                if (Path.GetExtension(f) == ".ttf" || Path.GetExtension(f) == ".otf")
                {
                    potentialFonts++;
                    try
                    {
                        LocalFontCollection.AddFontFile(f);
                        fontCount++;
                        logger.Debug("Added font '" + f + "'");
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Error adding font '" + f + "'", ex);
                    }
                }
            }

            if (potentialFonts < 1)
            {
                logger.Error("No fonts found within '" + directory + "'");
            }
            else if (fontCount < 1)
            {
                logger.Error("Unable to install any of the fonts found within '" + directory + "'");
            }

            // The folder may hold fonts of other families. The result is null unless one of them
            // has exactly the requested family name.
            return GetLocallyLoadedFont(name);
        }

        /// <summary>
        /// Checks if the given <paramref name="path"/> is a subpath of <paramref name="baseDirectory"/>, returns true if it is.
        /// Directories must be passed in with a trailing separator, i.e. "C:\user\AppData\" or "C:\user\forbiddenDestination\child\textFile.txt",
        /// otherwise the last directory (whether it be just a directory or the end of a filepath) will be ignored/
        /// </summary>
        public static bool IsPathASubPath(string path, string baseDirectory) 
        {
            Uri baseUri = GetDirectoryUri(baseDirectory);
            Uri pathUri = GetDirectoryUri(path);
            // Both sides are normalised to directory URIs ending in a separator, so "C:\data\" is
            // not a base of "C:\data2\x". An existing file is judged by its folder, and ".."
            // segments are resolved first.
            return (baseUri != null && pathUri != null && baseUri.IsBaseOf(pathUri));
        }

        /// <summary>
        /// Parses a filepath into a Uri for use in other Utility functions; an existing file gives its folder.
        /// </summary>
        /// <remarks>
        /// A Uri can sometimes have no trailing directory, causing DotIsBaseOf relative-path checking to operate incorrectly, 
        /// for example with source directory C:\Users\, the Uri is created as file:///C:/Users:
        /// making it's DotIsBaseOf loosely match files such as:
        /// file:///C:/UsersMalicious, or file:///C:/Users
        /// With the final directory dropped, the BaseOf comparison becomes aware that Users is a directory and the path must instead match C:/Users/
        /// Therefore, anything within the C:/Users directory will succeed, and subdirectories will fail
        /// </remarks>
        public static Uri GetDirectoryUri(string path)
        {
            string fullPath = null;
            if (File.Exists(path))
            {
                fullPath = Path.GetDirectoryName(path);
                fullPath = Path.GetFullPath(fullPath);
            }
            else
            {
                // A folder, or a file or folder not made yet (a report or folder about to be saved).
                fullPath = Path.GetFullPath(path);
            }

            //Last character should always be a directory separator
            if (fullPath[fullPath.Length - 1] != Path.DirectorySeparatorChar)
            {
                return new Uri(fullPath + Path.DirectorySeparatorChar);
            }

            return new Uri(fullPath);
        }

        public static string CorrectNewLineInData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return data;
            }

            // CR characters are removed and each LF becomes the "!nl!" marker, so "a\r\nb" becomes
            // "a!nl!b".
            return data.Replace("\r", "").Replace("\n", "!nl!");
        }

        public static StringBuilder CorrectNewLineInData(StringBuilder data)
        {
            // The builder is changed in place, and the same instance is returned.
            data.Replace("\r", "");
            data.Replace("\n", "!nl!");

            return data;
        }

        // For each ECMAScript edition a file containing all of the javascript files is read once
        // and cached, so scripts can be served without further disk access
        private static object jsResourceLock = new object();
        private static Dictionary<SupportedECMAScriptVersion, ConcurrentDictionary<string, string>> clientScriptsCache = new Dictionary<SupportedECMAScriptVersion, ConcurrentDictionary<string, string>>();

        public static string GetClientScript(string scriptName, SupportedECMAScriptVersion scriptVersion)
        {
            lock (jsResourceLock)
            {
                // The first request for a version loads the whole resource file. Every version
                // other than ES5 reads the es6 file.
                if (!clientScriptsCache.ContainsKey(scriptVersion))
                {
                    var resource = scriptVersion == SupportedECMAScriptVersion.ES5 ? "js.es5.resource" : "js.es6.resource";
                    LoadJSResources(Path.Combine(GetApplicationDir(""), resource), scriptVersion);
                }
            }

            // Names are matched case-insensitively. An unknown name throws KeyNotFoundException.
            return clientScriptsCache[scriptVersion][scriptName.ToUpperInvariant()];
        }

        private static void LoadJSResources(string jsResourceFilePath, SupportedECMAScriptVersion scriptVersion)
        {
            Stream jsResourceStream;
            try
            {
                jsResourceStream = Utilities.TryOpenFile(jsResourceFilePath, FileMode.Open, System.IO.FileAccess.Read);
            }
            catch (FileNotFoundException e)
            {
                // Only FileNotFoundException gets this message. A missing directory surfaces as
                // the original exception.
                throw new FileNotFoundException(string.Format("Failed to open {0} JavaScript resource file, have you copied it to {1}?", scriptVersion, jsResourceFilePath), jsResourceFilePath, e);
            }

            clientScriptsCache[scriptVersion] = new ConcurrentDictionary<string, string>();
            using (StreamReader jsResource = new StreamReader(jsResourceStream))
            {
                // The reader now owns the stream and disposes it.
                jsResourceStream = null;
                while (!jsResource.EndOfStream)
                {
                    // The file alternates name and source lines, so each script's source must fit
                    // on one line. For a repeated name, the first entry is kept.
                    var scriptName = jsResource.ReadLine();
                    var scriptSources = jsResource.ReadLine();
                    clientScriptsCache[scriptVersion].TryAdd(scriptName.ToUpperInvariant(), scriptSources);
                }
            }
        }

        /// <summary>
        /// Converts the given filepath it to a windows-style path (using only backslashes) for storage into the database
        /// </summary>
        public static string ConvertPathToStorage(string filePath)
        {
            // On Windows this does nothing. Elsewhere, "reports/a.xml" is stored as
            // "reports\a.xml".
            if (SavedDirectorySeparatorChar != System.IO.Path.DirectorySeparatorChar)
            {
                return filePath.Replace(System.IO.Path.DirectorySeparatorChar, SavedDirectorySeparatorChar);
            }
            return filePath;
        }

        /// <summary>
        /// Converts the given filepath from a windows-style path, for use in non-windows filesystems
        /// </summary>
        public static string ConvertPathFromStorage(string filePath)
        {
            if (SavedDirectorySeparatorChar != System.IO.Path.DirectorySeparatorChar)
            {
                // This is the inverse of ConvertPathToStorage: stored backslashes become the
                // platform separator.
                return filePath.Replace(SavedDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            }
            return filePath;
        }

        public static void ConvertToStorage(List<string> strings)
        {
            // The list is rewritten in place.
            if (System.IO.Path.DirectorySeparatorChar != SavedDirectorySeparatorChar)
            {
                for (int i = 0; i < strings.Count; ++i)
                {
                    strings[i] = strings[i].Replace(System.IO.Path.DirectorySeparatorChar, SavedDirectorySeparatorChar);
                }
            }
        }

        public static void ConvertFromStorage(List<string> strings)
        {
            if (System.IO.Path.DirectorySeparatorChar != SavedDirectorySeparatorChar)
            {
                for (int i = 0; i < strings.Count; ++i)
                {
                    strings[i] = strings[i].Replace(SavedDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                }
            }
        }

        /// <summary>
        /// Determines if the request was sent over HTTPS or not
        /// </summary>
        /// <param name="xForwardedProto">X-Forwarded-Proto value (http or https)</param>
        /// <param name="forwarded">Forwarded value (proto=http or proto=https)</param>
        /// <param name="isRequestSecureConnection">HttpContext.Current.Request.IsSecureConnection</param>
        /// <returns></returns>
        public static bool IsUserConnectedViaHttps(string xForwardedProto, string forwarded, bool isRequestSecureConnection)
        {
            // The Forwarded header is case-insensitive, so to simplify our job let's lowercase everything
            forwarded = forwarded?.ToLower();
            xForwardedProto = xForwardedProto?.ToLower();

            // Forwarded header can contain a multivalue comma-separated list. We'll only use the FIRST of those since the first
            // indicates the originating client. The 3rd values indicate the 3rd proxy in that chain.
            // https://tools.ietf.org/html/rfc7239#section-5.2
            // 
            // for our purposes the "proto" is what we need to look for
            // Forwarded: by=203.0.113.43;for=203.0.113.60;host=example.com;proto=https
            // Forwarded: by=198.51.100.17;for=203.0.113.60;host=example.com;proto=http, for=192.0.2.43;proto=https
            if (!string.IsNullOrEmpty(forwarded))
            {
                var firstValue = forwarded.Split(',')[0];
                // https is listed first in the alternation, so "proto=https" is not matched as
                // http. A Forwarded value without proto falls through to X-Forwarded-Proto.
                var match = new Regex("proto=(https|http)").Match(firstValue);
                if (match.Success)
                {
                    return match.Groups[1].Value == "https";
                }
            }

            // Try X-Forwarded-Proto since we couldn't find anything in Forwarded.
            // X-Forwarded-Proto is de facto (but not standard) and so e.g. "httpss" might be a valid value, so be careful and use a string Equals()
            if (!string.IsNullOrEmpty(xForwardedProto))
            {
                // Only the exact value "https" counts, so a multi-value "https, http" returns
                // false.
                return xForwardedProto.Equals("https");
            }

            // Fallback to checking if IsSecureConnection in case neither of the proxy headers is set
            // This is an unlikely scenario, but if it happens then return whatever the result of
            // IsSecureConnection was.
            return isRequestSecureConnection;
        }

        /// <summary>
        /// Checks if <paramref name="input"/> matches the wildcard passed through <paramref name="pattern"/> using Regex.
        /// Supports multiple wildcard characters.
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool IsWildcardMatch(string pattern, string input)
        {
            // Every other character is escaped, so only '*' is special; it matches any run,
            // including an empty one. "*.xml" matches both "Report.XML" and ".xml".
            IEnumerable<string> escapedPatterns = pattern.Split('*').Select(p => Regex.Escape(p));
            var wildcardPattern = "^" + string.Join("(.*)", escapedPatterns) + "$";
            // The match is anchored and case-insensitive. A pattern without '*' is plain
            // case-insensitive equality. A match running longer than 5 seconds throws
            // RegexMatchTimeoutException to the caller.
            return new Regex(wildcardPattern, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(5)).IsMatch(input);
        }
    }
}
