using System;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// An exception whose message is meant for the user. The message is given as an id of the
    /// language dictionary, as plain text, or as either (an id when the dictionary has it,
    /// otherwise text); its text is taken from the dictionary of the given PageInfo, or of the
    /// thread's PageInfo, and then formatted with the arguments.
    /// </summary>
    public class WrUserMessage : ApplicationException
    {
        /// <summary>
        /// A message given as a dictionary id or as text, formatted with the arguments.
        /// </summary>
        /// <param name="idOrText">Dictionary id, or the text itself</param>
        /// <param name="args">Values for the {0}, {1}.. placeholders of the text</param>
        public WrUserMessage(string idOrText, params string[] args)
            : base(GetText(idOrText, WrUserMessageType.IdOrText, null, args))
        {
        }

        /// <summary>
        /// A message of the given kind, formatted with the arguments.
        /// </summary>
        /// <param name="message">Dictionary id or text, as messageType says</param>
        /// <param name="messageType">Whether message is an id, text, or either</param>
        /// <param name="pageInfo">PageInfo whose dictionary is used; null for the thread's</param>
        /// <param name="args">Values for the {0}, {1}.. placeholders of the text</param>
        public WrUserMessage(string message, WrUserMessageType messageType, PageInfo pageInfo = null, params object[] args)
            : base(GetText(message, messageType, pageInfo, args))
        {
        }

        /// <summary>
        /// True when the message asks the user a question (e.g. whether to overwrite).
        /// </summary>
        public bool IsQuestion { get; set; }

        /// <summary>
        /// Creates the message; used as <c>throw WrUserMessage.GetMessage(...)</c>.
        /// </summary>
        public static WrUserMessage GetMessage(string message, WrUserMessageType messageType, PageInfo pageInfo = null, params object[] args)
        {
            return new WrUserMessage(message, messageType, pageInfo, args);
        }

        private static string GetText(string message, WrUserMessageType messageType, PageInfo pageInfo, object[] args)
        {
            string text = message;
            if (messageType != WrUserMessageType.Text && !string.IsNullOrEmpty(message))
            {
                if (pageInfo == null && PageInfoCache.IsPageInfoAvailable)
                {
                    pageInfo = PageInfoCache.GetPageInfo(false);
                }
                LanguageDictionary dictionary = pageInfo?.LanguageDict;
                if (dictionary != null && dictionary.ContainsKey(message))
                {
                    text = dictionary.GetInfo(message).Html;
                }
            }
            if (text != null && args != null && args.Length > 0)
            {
                text = string.Format(text, args);
            }
            return text;
        }
    }
}
