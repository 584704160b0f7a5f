using QuaneVo.Api.Common;
using QuaneVo.Api.Widgets;


namespace QuaneVo.Api.Visualization
{
    /// <summary>
    /// handles search suggestions. 
    /// </summary>
    public class Keyword
    {
        private PageInfo pageInfo;

        public Keyword()
        {
            pageInfo = SessionVar.GetPageInfo();
            pageInfo.LoadLanguageDict(); // enables multi-language
        }

        public static SuggestionCollection Suggest(PageInfo pageInfo, string inputText, string clientWidgetParcel, string categoryName = null)
        {
            pageInfo.LoadLanguageDict(); // enables multi-language
            // Blank input gives null rather than an empty collection.
            if (string.IsNullOrWhiteSpace(inputText)) return null;

            // A null client parcel is passed on as a null base parcel.
            WidgetParcel baseWidgetParcel = clientWidgetParcel == null ? null : Widget.LoadWidgetParcelFromJson(pageInfo, clientWidgetParcel);

            // create the search field collection, including suggested identifiers and keywords
            SearchFieldCollection sfc = new SearchFieldCollection(pageInfo, inputText, baseWidgetParcel);
            // Null is returned when any phrase matched no column or a chart has fewer than two
            // fields.
            if (!sfc.IsSearchCriteriaValid) return null;

            // return all suggestions that could be made
            SuggestionCollection suggestions = sfc.GetSuggestions(categoryName);
            
            // related suggestions
            foreach (Suggestion s in suggestions)
            {
                // Related suggestions are built for each result after all of them are generated.
                s.RelatedSuggestions = Suggestion.GenerateRelatedSuggestions(pageInfo, s);
            }

            return suggestions;
        }
    }
}
