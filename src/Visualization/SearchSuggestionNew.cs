/*
 * Parses a free-text search into fields, chooses a tabular or chart widget for them and expands
 * the matches into report suggestions. Each phrase separated by a comma, semicolon or 'and'
 * becomes a SearchField. A SearchField finds an entity or column named in its phrase, falling back
 * to a remote completion service, then strips the matched name and reads aggregate, group-by and
 * sort keywords from what is left. The collection's constructor picks the widget from a
 * visualization keyword or from the mix of numeric and non-numeric fields, then fills in missing
 * group-by and aggregate settings. Call GetSuggestions only when IsSearchCriteriaValid holds,
 * since it reads the first field and the chosen widget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.TabularReports;
using QuaneVo.Api.Widgets;

namespace QuaneVo.Api.Visualization
{
    public class SearchFieldCollection : List<SearchField>
    {
        // static
        private static Regex VisualizationRegex = new Regex(@"(^|\s)(?<value>tabular|pie|donut|doughnut|pyramid|funnel|line|spline|area|splinearea|column|bar)(\s|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Like the visualization pattern above, this matches 3d only as a whole word bounded by
        /// whitespace or the ends of the text, in any case.
        /// </summary>
        private static Regex ThreeDRegex = new Regex(@"(^|\s)(?<value>3d)(\s|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // instance
        public PageInfo pageInfo;
        /// <summary>
        /// Stays null when any field is invalid, because the constructor returns early. Otherwise
        /// the constructor's last step assigns a tabular report if no other step set a widget.
        /// </summary>
        public Widget Widget;

        public SearchFieldCollection(PageInfo pageInfo, string inputText, WidgetParcel baseWidgetParcel)
        {
            this.pageInfo = pageInfo;

            // process the pieces of the input text
            string[] inputTextItems = System.Text.RegularExpressions.Regex.Split(inputText, @",|;|\sand\s", RegexOptions.IgnoreCase);
            // Splits on commas, semicolons or an 'and' with whitespace on both sides, in any case,
            // so 'sum X, Y and Z' gives three phrases; blank pieces are skipped. sb gathers each
            // field's leftover text, with matched names and keywords removed, for the widget
            // keyword search.
            StringBuilder sb = new StringBuilder("");
            // load the search field items, replacing search fields found with space
            foreach (string s in inputTextItems)
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                SearchField sf = new SearchField(pageInfo, s);
                Add(sf);
                sb.Append(sf.Text);
            }

            // A phrase with no column match stops here with Widget null, which
            // IsSearchCriteriaValid reports as invalid.
            if (!AreAllSearchFieldsValid) return;

            // determine visualization widget
            string remainingText = sb.ToString();
            // Only the first visualization keyword in the leftover text is used.
            var match = VisualizationRegex.Match(remainingText);
            if (match.Success)
            {
                Widget = CreateWidgetFromKeywordMatch(match, baseWidgetParcel);
            }
            // 3d is checked only after a chart widget has been chosen, and the flag is set on that
            // widget as a FusionChart.
            if (IsChartVisualization)
            {
                match = ThreeDRegex.Match(remainingText);
                if (match.Success)
                {
                    ((FusionChart)Widget).Is3d = true;
                }
            }

            // determine widget from data
            if (Count == 1 || Count > 3)
            {
                // One field, or more than three, gives a tabular report. This replaces any chart
                // chosen from a keyword and skips the group-by and aggregate steps below.
                Widget = Suggestion.CreateTabularReportWidget(pageInfo, baseWidgetParcel);
                return;
            }
            if (Widget == null)
            {
                // With two or three fields and no keyword, each field counts as numeric or not by
                // the data type of its first matched column. Exactly one numeric field makes a
                // chart; e.g. 'sum X, Y, Z' with only X numeric gives numberCount 1 and
                // nonNumberCount 2, so the fourth argument is true. Any other mix leaves Widget
                // null for the tabular fallback at the end.
                int numberCount = 0;
                int nonNumberCount = 0;
                foreach (SearchField s in this)
                {
                    if (Utilities.IsNumberDataType(GetDataType(s.ColumnsFound[0])))
                    {
                        numberCount++;
                    }
                    else
                    {
                        nonNumberCount++;
                    }
                }
                if (numberCount == 1)
                {
                    Widget = Suggestion.CreateChartWidget(pageInfo, baseWidgetParcel, false, nonNumberCount == 2, null);
                }
            }

            // determine groupby and aggregates
            bool hasAggregate = false;
            // One pass records whether any field already has an aggregate or a group-by, and finds
            // the first numeric field and the non-numeric field to group on.
            bool hasGroupBy = false;
            SearchField firstNumber = null;
            SearchField firstGroupBy = null;
            foreach (SearchField s in this)
            {
                if (s.AggregateType != CellAggFunction.AggMethod.None) hasAggregate = true;
                if (s.GroupBy) hasGroupBy = true;
                if (Utilities.IsNumberDataType(GetDataType(s.ColumnsFound[0])))
                {
                    if (firstNumber == null) firstNumber = s;
                }
                else
                {
                    if (firstGroupBy == null)
                    {
                        firstGroupBy = s;
                    }
                    else
                    {
                        // In a chart with several non-numeric fields, each earlier one is marked
                        // for ordering and the last one becomes the group candidate; e.g.
                        // non-numeric fields A then B give A.OrderBy true and group on B.
                        if (Widget is FusionChart)
                        {
                            firstGroupBy.OrderBy = true;
                            firstGroupBy = s;
                        }
                    }
                }
            }
            // Fills in the missing half. A group-by with no aggregate sums the first numeric
            // field, and an aggregate with no group-by groups the chosen non-numeric field; if
            // that field is absent, nothing changes.
            if (hasGroupBy && !hasAggregate)
            {
                if (firstNumber != null)
                    firstNumber.AggregateType = CellAggFunction.AggMethod.Sum;
            }
            if (!hasGroupBy && hasAggregate)
            {
                if (firstGroupBy != null)
                    firstGroupBy.GroupBy = true;
            }
            // A chart with neither setting gets both, so its values are summed per group.
            if (IsChartVisualization && !hasGroupBy && !hasAggregate && firstGroupBy != null && firstNumber != null)
            {
                firstGroupBy.GroupBy = true;
                firstNumber.AggregateType = CellAggFunction.AggMethod.Sum;
            }
            // Fallback when neither a keyword nor the data rules picked a widget.
            if (Widget == null)
            {
                Widget = Suggestion.CreateTabularReportWidget(pageInfo, baseWidgetParcel);
            }
        }

        /// <summary>
        /// 'tabular' builds a new TabularReport directly, without the base parcel; other keywords
        /// map to a chart type, and the chart flag is true when there are more than two fields. A
        /// keyword the regex accepts but the mapping rejects throws, so the regex word list and
        /// ChartType must stay in step.
        /// </summary>
        private Widget CreateWidgetFromKeywordMatch(Match match, WidgetParcel baseWidgetParcel)
        {
            string keyword = match.Groups["value"].Value.ToLower();
            if (keyword == "tabular")
            {
                return new TabularReport(new SessionInfo(pageInfo));
            }
            ChartType? chartType = KeywordToChartType(keyword);
            if (chartType != null)
            {
                return Suggestion.CreateChartWidget(pageInfo, baseWidgetParcel, false, Count > 2, KeywordToChartType(keyword));
            }
            throw new Exception("Visualization type keyword not handled: \"" + keyword + "\"");
        }

        /// <summary>
        /// 'donut' is mapped by hand. Any other keyword must equal a ChartType name exactly,
        /// because this Enum.TryParse overload is case-sensitive and the keyword has been
        /// lowercased; a name that does not parse gives null.
        /// </summary>
        private static ChartType? KeywordToChartType(string keyword)
        {
            if (keyword == "donut") return ChartType.doughnut;

            ChartType ct;
            if (Enum.TryParse(keyword, out ct)) return ct;

            return null;
        }

        public int GetDataType(EntityColumn ec)
        {
            // Revenue has no real column, so its type is fixed here.
            if (ec.Name == SuggestionColumn.RevenueColumnName) return 2; // double
            return ec.DataType; // otherwise
        }

        /// <summary>
        /// Any widget other than one named TabularReport counts as a chart.
        /// </summary>
        public bool IsChartVisualization
        {
            get
            {
                return Widget != null && Widget.Name != "TabularReport";
            }
        }

        public bool IsSearchCriteriaValid
        {
            get
            {
                if (!AreAllSearchFieldsValid) return false;
                // A chart needs at least two fields.
                if (IsChartVisualization && Count < 2) return false;
                return true;
            }
        }

        public bool AreAllSearchFieldsValid // if invalid, search criteria will be ignored
        {
            get
            {
                // An empty search is invalid, and so is a search in which any phrase matched no
                // column.
                if (Count == 0)
                {
                    return false;
                }
                foreach (SearchField sf in this)
                {
                    if (sf.ColumnsFound.Count == 0)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Distinct entities across all fields in first-seen order; List.Contains decides
        /// duplicates by the entities' own equality.
        /// </summary>
        private List<Entity> GetUniqueEntities()
        {
            List<Entity> uniqueEntities = new List<Entity>();
            foreach (SearchField sf in this)
            {
                foreach (Entity e in sf.GetUniqueEntities())
                {
                    if (!uniqueEntities.Contains(e))
                        uniqueEntities.Add(e);
                }
            }
            return uniqueEntities;
        }

        /// <summary>
        /// Starts the recursive expansion at the first field. this[0] throws on an empty
        /// collection, and Widget must already be set.
        /// </summary>
        public SuggestionCollection GetSuggestions(string categoryName)
        {
            SuggestionCollection suggestions = new SuggestionCollection();

            GenerateSuggestionList(0, suggestions, null, categoryName);

            return suggestions;
        }

        /// <summary>
        /// Depth-first over the fields: each matched column of the field at searchIdx extends the
        /// suggestion built so far, so fields with 2 and 3 matches give 6 candidates. Each level
        /// gives the candidate a fresh clone of the widget parcel. A finished candidate is kept
        /// only if a join pathway links all its report entities; any other candidate is dropped
        /// without notice.
        /// </summary>
        private void GenerateSuggestionList(int searchIdx, SuggestionCollection suggestions, Suggestion baseSuggestion, string categoryName)
        {
            SearchField sf = this[searchIdx];
            foreach (EntityColumn ec in sf.ColumnsFound)
            {
                // The first field starts a new suggestion; each later field builds from the
                // partial suggestion passed down from the level above.
                Suggestion newSuggestion = searchIdx == 0 ? new Suggestion(this, sf) : new Suggestion(baseSuggestion);
                newSuggestion.WidgetParcel = Widget.GetWidgetParcel(true, null, false).Clone();
                newSuggestion.AddEntityColumn(ec, sf, categoryName);
                if (searchIdx + 1 < Count)
                {
                    GenerateSuggestionList(searchIdx + 1, suggestions, newSuggestion, categoryName);
                }
                else
                {
                    // skip paths with no join pathway
                    if (ReportJoinCollection.GetJoinPathwayOld(pageInfo, newSuggestion.GetReportEntities(pageInfo), null) != null)
                        suggestions.Add(newSuggestion);
                }
            }
        }
    }


    public class SearchField // represents one phrase/column.  Eg: "sold by" "pets" "paid amount" "state" "group" "sum" etc.
    {
        // static
        private static Regex AggregateRegex = new Regex(@"(^|\s|\()(?<value>sum|total|count|average|min(imum)?|max(imum)?)(\s|\)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only 'group' is captured, so removing it leaves a following 'by' in the text.
        /// </summary>
        private static Regex GroupByRegex = new Regex(@"(^|\s|\()(?<value>group)(\sby)?(\s|\)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The captured value is asc or desc without 'ending', so removing it from 'descending'
        /// leaves 'ending' behind.
        /// </summary>
        private static Regex AscDescRegex = new Regex(@"(^|\s|\()(?<value>asc|desc)(ending)?(\s|\)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Tried only when no entity or column matched the phrase.
        /// </summary>
        private static Regex FormulaRegex = new Regex(@"(^|\s)(?<value>revenue)(\s|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // instance
        private PageInfo pageInfo;

        // SearchField algorithm
        // - attempt to find exact text match for entity
        // - if that fails, attempt to find exact match for column, and if multiple columns found, leave all for now (revisit later)
        // - if that fails, attempt to find a match perhaps with typos or synonyms, turned a suggestion into an actual field for the user to apply

        public string Text;
        /// <summary>
        /// Candidate columns for this phrase. There is more than one only when no entity name was
        /// found and several entities each have a matching column. The first candidate drives the
        /// data type checks and the name removal from Text.
        /// </summary>
        public List<EntityColumn> ColumnsFound = new List<EntityColumn>();
        public Entity Entity;
        /// <summary>
        /// True when the phrase names an entity without an 'Entity.' prefix; the entity itself then
        /// stands in as the column.
        /// </summary>
        public bool UseEntityKey;
        public CellAggFunction.AggMethod AggregateType = CellAggFunction.AggMethod.None;
        public bool GroupBy;
        public bool OrderBy;
        public bool AscendingOrder = true;


        /// <summary>
        /// Trims and matches the phrase, then falls back to a remote completion lookup. Each
        /// returned suggestion's data attribute is tried in turn, and the first one that yields a
        /// column wins. With no match the constructor returns with ColumnsFound empty and Text only
        /// trimmed, and the keywords are never read.
        /// </summary>
        public SearchField(PageInfo pageInfo, string text)  // constructor
        {
            this.pageInfo = pageInfo;
            Text = text.Trim();  // trim is heavily needed on search entries
            SetEntityColumns(Text);
            if (ColumnsFound.Count == 0)
            {
                // search google for the closest match
                WebClient wc = new WebClient();
                // The trimmed phrase is URL-encoded into the q parameter. A network or HTTP
                // failure in DownloadString propagates out of the constructor.
                string downloadData = wc.DownloadString(string.Format("{0}?output=toolbar&q={1}", SystemConfiguration.GoogleCompleteSearchUrl, HttpUtility.UrlEncode(Text)));
                // parse for Text Items
                XmlDocument xmldoc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the downloaded XML
                // are not fetched.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(downloadData);
                foreach (XmlNode testNode in xmldoc.SelectNodes(@"/toplevel/CompleteSuggestion/suggestion"))
                {
                    SetEntityColumns(testNode.Attributes["data"].Value);
                    if (ColumnsFound.Count > 0) break;
                }
                if (ColumnsFound.Count == 0) return; // could not find any table or column match so give back and let caller worry about converting this to a suggestion
            }
            // Removes the matched name so that only modifier words remain for SearchKeywords. The
            // full name is removed when an entity was found, the plain column name otherwise.
            Text = Text.Replace(Entity != null ? ColumnsFound[0].FullName : ColumnsFound[0].Name, ""); // remove what was found in the text
            SearchKeywords();  // handle aggregate and show/hide modifications
        }

        /// <summary>
        /// The first entity whose name appears as a whole word, followed by a space, a dot or the
        /// end, sets Entity. E.g. 'Orders' alone sets UseEntityKey and GroupBy, while
        /// 'Orders.Freight' searches the Orders columns by full name. With no entity found, every
        /// entity is searched by plain column name.
        /// </summary>
        private void SetEntityColumns(string text)
        {
            foreach (Entity e in pageInfo.SetupData.Entities)
            {
                if (Regex.IsMatch(text, string.Format(@"(^|\s){0}(\s|\.|$)", e.Name), RegexOptions.IgnoreCase))
                {
                    Entity = e;
                    UseEntityKey = (text.IndexOf(e.Name + ".", StringComparison.OrdinalIgnoreCase) < 0);
                    if (UseEntityKey)
                    {
                        GroupBy = true; // if this is an entity column, add a group by.
                    }
                    break;
                }
            }
            if (Entity != null)
            {
                SearchEntityColumns(text, Entity, true);
            }
            else
            {
                foreach (Entity e in pageInfo.SetupData.Entities)
                {
                    SearchEntityColumns(text, e);
                }
            }

            if (ColumnsFound.Count == 0)
            {
                // Revenue is a computed column, tried last and only when nothing else matched; its
                // word is removed from Text.
                Match match = FormulaRegex.Match(Text);
                if (match.Success)
                {
                    string stringValue = match.Groups["value"].Value;
                    Text = Text.Replace(stringValue, "");
                    string stringValueLower = stringValue.ToLower();
                    if (stringValueLower == "revenue")
                    {
                        EntityColumn revenueEc = new EntityColumn(pageInfo, SuggestionColumn.RevenueColumnName, true);
                        ColumnsFound.Add(revenueEc);
                    }
                }
            }
        }

        /// <summary>
        /// Adds at most one column per call: the entity itself when UseEntityKey is set, or else
        /// the first visible column whose name appears anywhere in the text, ignoring case. This is
        /// a substring test, not bounded by words.
        /// </summary>
        private void SearchEntityColumns(string text, Entity entity, bool fullName = false)
        {
            if (UseEntityKey)
            {
                EntityColumn ec = new EntityColumn(pageInfo, entity.Name, true);
                ColumnsFound.Add(ec);
            }
            else
            {
                foreach (EntityColumn ec in entity.VisibleColumns)
                {
                    if (text.IndexOf(fullName ? ec.FullName : ec.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ColumnsFound.Add(ec);
                        break;
                    }
                }
            }
        }

        private void SearchKeywords()
        {
            Match match;
            int modifyDataType;

            // Revenue counts as numeric, so a sum or average keyword applies to it.
            if (ColumnsFound[0].Name == SuggestionColumn.RevenueColumnName)
            {
                modifyDataType = 2; // our normalized key values above redirect into a double column (data format = double/number)
            }
            else
            {
                modifyDataType = ColumnsFound[0].DataType;
            }

            //aggregate
            match = AggregateRegex.Match(Text);
            if (match.Success) //might be sum,total,count,averaage,min,max
            {
                string key = match.Groups["value"].Value;
                // Sum, total and average need a numeric column; otherwise they are ignored and the
                // word stays in the text. Count, min and max apply to any type. E.g. 'sum start
                // date' on a date column keeps AggregateType None.
                if (Utilities.IsNumberDataType(modifyDataType) || (key.ToLower() != "sum" && key.ToLower() != "total" && key.ToLower() != "average")) // clean up user error - get rid of SUM in a start_date search, for instance
                {
                    // Replace removes every occurrence of the keyword, in the case it was typed.
                    Text = Text.Replace(key, "");
                    switch (key.ToLower())
                    {
                        case "sum":
                        case "total":
                            AggregateType = CellAggFunction.AggMethod.Sum;
                            break;
                        case "count":
                            AggregateType = CellAggFunction.AggMethod.Count;
                            break;
                        case "average":
                            AggregateType = CellAggFunction.AggMethod.Average;
                            break;
                        case "min":
                        case "minimum":
                            AggregateType = CellAggFunction.AggMethod.Min;
                            break;
                        case "max":
                        case "maximum":
                            AggregateType = CellAggFunction.AggMethod.Max;
                            break;
                    }
                }
            }

            // groupby
            match = GroupByRegex.Match(Text);
            if (match.Success)
            {
                string key = match.Groups["value"].Value; ;
                Text = Text.Replace(key, "");
                GroupBy = true;
            }

            // asc / desc
            match = AscDescRegex.Match(Text);
            if (match.Success)
            {
                string key = match.Groups["value"].Value;
                Text = Text.Replace(key, "");
                OrderBy = true;
                // Any key other than asc, which means desc, sets descending order.
                AscendingOrder = (key.ToLower() == "asc");
            }
        }

        /// <summary>
        /// Distinct entities behind the matched columns, in first-seen order.
        /// </summary>
        public List<Entity> GetUniqueEntities()
        {
            List<Entity> uniqueEntities = new List<Entity>();
            foreach (EntityColumn ec in ColumnsFound)
            {
                Entity e = ec.GetEntity();
                if (!uniqueEntities.Contains(e))
                    uniqueEntities.Add(e);
            }
            return uniqueEntities;
        }

        /// <summary>
        /// Counts the matched columns that are not entity-only.
        /// </summary>
        public int TotalColumns
        {
            get
            {
                int total = 0;
                foreach (EntityColumn ec in ColumnsFound)
                {
                    if (!ec.IsEntityOnly)
                        total++;
                }
                return total;
            }
        }
    }
}
