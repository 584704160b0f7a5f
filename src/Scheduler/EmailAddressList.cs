using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Scheduler
{
    /// <summary>
    /// Turns the recipient entries stored in a schedule into the addresses a mail is sent to. An
    /// entry may name parameters (@id@, hidden ones included, e.g. a user's address) and may hold
    /// several addresses separated by ';', ',' or line breaks.
    /// </summary>
    public class EmailAddressList
    {
        private static readonly char[] Separators = { ';', ',', '\r', '\n' };

        private PageInfo pageInfo;

        /// <summary>
        /// Creates a list that reads parameter values from the page's setup data.
        /// </summary>
        public EmailAddressList(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Returns the addresses of one recipient entry, with its parameters set; empty for an
        /// empty entry.
        /// </summary>
        public List<string> GetActualEmailAddressList(string emailAddress)
        {
            List<string> addresses = new List<string>();
            if (string.IsNullOrEmpty(emailAddress))
            {
                return addresses;
            }

            string text = pageInfo.SetupData.Parameters.SetValues(emailAddress, true);
            foreach (string part in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string address = part.Trim();
                if (address.Length > 0)
                {
                    addresses.Add(address);
                }
            }
            return addresses;
        }

        /// <summary>
        /// Returns the addresses picked in the custom recipient window
        /// (General.SchedulerRecipientWindow), which keeps them together in one entry.
        /// </summary>
        public List<string> GetExternalEmailList(string recipients)
        {
            return GetActualEmailAddressList(recipients);
        }
    }
}
